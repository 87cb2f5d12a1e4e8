using System.IO;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using ImageStoreNET.Classes;
using ImageStoreNET.Classes.Data;

namespace QuasaRo.EPiServer6.Mirroring
{
    /// <summary>
    /// Used for easier transfer of properties to and from QuasaRo Albums.
    /// </summary>
    internal class MirroringPropertyAlbum : IMirroringProperty
    {
        /// <summary>
        /// Empty method. Not used for image albums.
        /// </summary>
        /// <param name="rawProperty">Not used.</param>
        /// <returns>null</returns>
        public DataObject GetDataObject(RawProperty rawProperty)
        {
            return null;
        }

        /// <summary>
        /// Empty method. Not used for image albums.
        /// </summary>
        /// <param name="rawProperty">Not used.</param>
        /// <returns>null</returns>
        public FileInfo GetExportingFile(RawProperty rawProperty)
        {
            return null;
        }

        /// <summary>
        /// Empty method. Not used for image albums.
        /// </summary>
        /// <param name="rawProperty">Not used.</param>
        /// <returns>null</returns>
        public string GetVirtualFilename(RawProperty rawProperty)
        {
            return null;
        }

        /// <summary>
        /// Finds the correct album to point to on the importing side of mirroring,
        /// by creating the virtual path structure if needed.
        /// </summary>
        /// <param name="rawProperty">Property object.</param>
        /// <param name="newId">Attributes without file size.</param>
        /// <returns>PropertyData object.</returns>
        public RawProperty SetNewId(RawProperty rawProperty, string newId)
        {
            // Walks the exported path from the root album, matching names without regard to case
            // and creating any album that is missing, so a repeat import reuses existing albums.
            Album currentAlbum = DataFactory.Instance.RootAlbum;
            // Removes every "exp:" occurrence, not just the leading marker, before splitting on
            // "/".
            string[] path = rawProperty.Value.Replace("exp:", "").Split('/');
            int startPos = 0;
            // The exported path starts with the root album's name; it is skipped when it matches
            // the local root's name, even if the two roots differ.
            if (path[0].ToLower() == DataFactory.Instance.RootAlbum.Name.ToLower())
                startPos = 1;

            while (startPos < path.Length)
            {
                bool next = false;
                foreach (Album childAlbum in currentAlbum.ChildAlbums)
                {
                    if (childAlbum.Name.ToLower() == path[startPos].ToLower())
                    {
                        currentAlbum = childAlbum;
                        next = true;
                        break;
                    }
                }
                if (!next)
                {
                    int parentId = currentAlbum.Id;
                    // New albums are saved with UpdateAlbum; the code then reads the new album's
                    // Id as the parent for the next segment.
                    currentAlbum = new Album(path[startPos], 0);
                    currentAlbum.ParentAlbumId = parentId;
                    DataFactory.Instance.UpdateAlbum(currentAlbum);

                }
                startPos++;
            }
            rawProperty.Value = currentAlbum.Id.ToString();

            return rawProperty;
        }

        /// <summary>
        /// Checks if the property is imported to QuasaRo.
        /// </summary>
        /// <param name="rawProperty">Raw property.</param>
        /// <returns>True if the property is imported.</returns>
        public bool IsImported(RawProperty rawProperty)
        {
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
        /// Changes the value of the property to reference to the album path structure.
        /// This is then parsed on import side to find the correct album or create it if does not exist.
        /// This method thus solves the album problems.
        /// </summary>
        /// <param name="rawProperty">PropertyData object.</param>
        /// <param name="filename">Not used.</param>
        /// <returns>PropertyData object.</returns>
        public RawProperty SetImageFileName(RawProperty rawProperty, string filename)
        {
            if (string.IsNullOrEmpty(rawProperty.Value))
            {
                return rawProperty;
            }
            // A non-numeric value throws here; only an empty value is passed through unchanged.
            int albumId = int.Parse(rawProperty.Value);
            var currentAlbum = DataFactory.Instance.GetAlbum(albumId, DataFactory.Instance.SystemUser, EffectiveAlbumRights.Browse, false);
            string path = currentAlbum.Name;
            // Builds the full path up to the top album, e.g. "Root/Products/Shoes", so the
            // importing side can rebuild the same hierarchy.
            while (currentAlbum.ParentAlbum != null)
            {
                path = currentAlbum.ParentAlbum.Name + "/" + path;
                currentAlbum = currentAlbum.ParentAlbum;
            }
            rawProperty.Value = "exp:" + path;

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
