using System.IO;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Handlers;
using ImageStoreNET.Classes.Util;
using Meridium;

namespace QuasaRo.EPiServer6.Mirroring
{
    /// <summary>
    /// Used for easier transfer of properties to and from QuasaRo Files. 
    /// </summary>
    internal class MirroringPropertyQuasaRoFile : IMirroringProperty
    {
        /// <summary>
        /// Returns an image object.
        /// </summary>
        /// <param name="rawProperty">Property to convert.</param>
        /// <returns></returns>
        public DataObject GetDataObject(RawProperty rawProperty)
        {
            DataObject dataObject = null;
            int id;
            // A value that fails to parse leaves id at 0, which passes the -1 check and is still
            // looked up.
            int.TryParse(rawProperty.Value, out id);
            if (id != -1)
            {
                DataFactory.Instance.GetDataObject(id, out dataObject);
            }
            return dataObject;
        }

        /// <summary>
        /// Returns the file to export.
        /// </summary>
        /// <param name="rawProperty">PropertyData object.</param>
        /// <returns>File path and name for exports.</returns>
        public FileInfo GetExportingFile(RawProperty rawProperty)
        {
            FileInfo file = null;
            int id;
            int.TryParse(rawProperty.Value, out id);
            if (id != -1)
            {
                UrlBuilder url = UrlBuilder.Create();
                url.Id = id;
                // Resolves the file through the same URL parsing the image handler uses for
                // requests for this id.
                ImageRequestInfo info = ImageHandler.ParseUrlAndGetImage(url.ToString());
                file = info.File;
            }
            return file;
        }

        /// <summary>
        /// Returns the file name to use for the exported file.
        /// </summary>
        /// <param name="rawProperty">PropertyData object.</param>
        /// <returns>Filename</returns>
        public string GetVirtualFilename(RawProperty rawProperty)
        {
            string filename = rawProperty.Value;
            // Takes everything after the last "exp:" marker; if there is no marker, LastIndexOf
            // gives -1 and this drops the first three characters.
            return filename.Substring(filename.LastIndexOf("exp:") + 4);
        }

        /// <summary>
        /// Changes the value of the property to reference the correct image on the importing side.
        /// </summary>
        /// <param name="rawProperty">Property object.</param>
        /// <param name="newId">New id of image on importing side.</param>
        /// <returns>PropertyData object.</returns>
        public RawProperty SetNewId(RawProperty rawProperty, string newId)
        {
            rawProperty.Value = newId;
            return rawProperty;
        }

        /// <summary>
        /// Checks if the property is imported to QuasaRo.
        /// </summary>
        /// <param name="rawProperty">Raw property.</param>
        /// <returns>True if the property is imported.</returns>
        public bool IsImported(RawProperty rawProperty)
        {
            // The "exp:" marker is what distinguishes an exported value from an imported id; both
            // methods test only for its presence.
            return !rawProperty.Value.Contains("exp:");
        }

        /// <summary>
        /// Checks if the property is exported from QuasaRo to import.
        /// </summary>
        /// <param name="rawProperty">Raw property.</param>
        /// <returns>True if the property is exported.</returns>
        public bool IsExported(RawProperty rawProperty)
        {
            return rawProperty.Value.Contains("exp:");
        }

        /// <summary>
        /// Changes the value of the property to reference to the image filename.
        /// This is then parsed on import side to create the real url to the image and thus solves the link problems.
        /// </summary>
        /// <param name="rawProperty">PropertyData object.</param>
        /// <param name="filename">Filename of file.</param>
        /// <returns>PropertyData object.</returns>
        public RawProperty SetImageFileName(RawProperty rawProperty, string filename)
        {
            string currentValue = rawProperty.Value;
            if (currentValue != null)
            {
                if (currentValue.Contains("exp:"))
                {
                    // Cuts the old marker together with the one character before it (the "~"), so
                    // repeated exports replace the suffix instead of stacking it.
                    currentValue = currentValue.Substring(0, currentValue.IndexOf("exp:") - 1);
                }
                // Result looks like "42~exp:<mirroring path>/name.jpg": the original id, then the
                // exported file location.
                rawProperty.Value = currentValue + "~exp:" + UriUtil.EnsureSlashAtEnd(DataFactory.Instance.MirroringVirtualPath) + filename;
            }
            return rawProperty;
        }

        /// <summary>
        /// Gets import image storage types.
        /// </summary>
        /// <param name="rawProperty">PropertyData object.</param>
        /// <returns>Storagetypes.</returns>
        public ImageStorageTypes GetImportImageStorageTypes(RawProperty rawProperty)
        {
            return ImageStorageTypes.None;
        }

        /// <summary>
        /// Gets exporting format.
        /// </summary>
        /// <param name="rawProperty">Raw property.</param>
        /// <returns>Conversion format object.</returns>
        public ConversionFormat GetExportConversionFormat(RawProperty rawProperty)
        {
            return null;
        }

        /// <summary>
        /// Sets the id of the format on importing side.
        /// </summary>
        /// <param name="rawProperty">Raw property.</param>
        /// <param name="formatId">Id of format.</param>
        /// <returns>Raw property.</returns>
        public RawProperty SetImportConversionFormat(RawProperty rawProperty, int formatId)
        {
            return rawProperty;
        }

        /// <summary>
        /// Initializes the property object.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EPiServer.Core.Transfer.TransformPropertyEventArgs"/> instance containing the event data.</param>
        /// <returns>Raw property object.</returns>
        public RawProperty Initialize(object sender, TransformPropertyEventArgs e)
        {
            return e.PropertySource;
        }
    }
}
