using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using EPiServer.Core;
using EPiServer.Core.Transfer;
using Meridium;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Handlers;
using ImageStoreNET.Classes.Util;

namespace QuasaRo.EPiServer6.Mirroring
{
    internal class MirroringPropertyImageType : IMirroringProperty
    {
        public DataObject GetDataObject(RawProperty rawProperty)
        {
            // The raw value is an image URL. Its Id picks the data object, which is handed back as
            // is.
            UrlBuilder urlBuilder = UrlBuilder.ParseUrl(rawProperty.Value);

            DataObject dataObject;

            DataFactory.Instance.GetDataObject(urlBuilder.Id, out dataObject);
            
            return dataObject;
        }

        /// <summary>
        /// Get the file for exporting
        /// </summary>
        /// <param name="rawProperty">raw property data</param>
        /// <returns>File object</returns>
        public FileInfo GetExportingFile(RawProperty rawProperty)
        {
            return ImageHandler.ParseUrlAndGetImage(rawProperty.Value).File;
        }

        /// <summary>
        /// Get the exporting filename from a raw property object
        /// </summary>
        /// <param name="rawProperty">raw property data</param>
        /// <returns></returns>
        public string GetVirtualFilename(RawProperty rawProperty)
        {
            string value = rawProperty.Value;
            // Returns everything after the last "exp:", so "...~exp:/mirror/a.jpg" gives
            // "/mirror/a.jpg".
            return value.Substring(value.LastIndexOf("exp:") + 4);
        }

        /// <summary>
        /// Sets a new id in rawproperty
        /// </summary>
        public RawProperty SetNewId(RawProperty rawProperty, string newId)
        {
            string value = rawProperty.Value;
            int NewId;
            // A newId that does not parse leaves NewId at 0.
            int.TryParse(newId, out NewId);
            
            
            if (value.Contains("exp:"))
            {
                // The -1 also drops the "~" that SetImageFileName puts before "exp:", so
                // "url~exp:/mirror/a.jpg" becomes "url".
                value = value.Substring(0, value.IndexOf("exp:") - 1);
            }
            string extraString = "";
            if (value.Contains("?"))
            {
                // The query part is split off so the URL can be parsed, then reattached unchanged
                // apart from the id token.
                extraString = value.Substring(value.IndexOf("?"));
                value = value.Substring(0, value.IndexOf("?"));
            }
            UrlBuilder urlBuilder = UrlBuilder.ParseUrl(value);
            // For any storage other than Database, newId becomes the file name and the id is -1,
            // so a "~12~" token in the query turns into "~-1~". For Database storage the id
            // becomes NewId, so "~12~" turns into "~345~" for newId "345".
            if (urlBuilder.StorageType != ImageStorageTypes.Database)
            {
                if (extraString.Contains("~" + urlBuilder.Id + "~"))
                {
                    extraString = extraString.Replace("~" + urlBuilder.Id + "~", "~-1~");
                }
                urlBuilder.Filename = newId;
                urlBuilder.Id = -1;

            }
            else
            {
                if (extraString.Contains("~" + urlBuilder.Id + "~"))
                {
                    extraString = extraString.Replace("~" + urlBuilder.Id + "~", "~" + NewId + "~");
                }
                urlBuilder.Id = NewId;
            }
            rawProperty.Value = urlBuilder + extraString;
            return rawProperty;
        }

        /// <summary>
        /// Determines whether a file is imported by looking at the string
        /// </summary>
        /// <param name="rawProperty">raw property data</param>
        /// <returns>true if imported</returns>
        public bool IsImported(RawProperty rawProperty)
        {
            // This is the exact opposite of IsExported; the "exp:" marker alone decides the state.
            return !rawProperty.Value.Contains("exp:");
        }


        /// <summary>
        /// Determines whether a file is exported by looking at the string
        /// </summary>
        /// <param name="rawProperty">raw property data</param>
        /// <returns>true if exported</returns>
        public bool IsExported(RawProperty rawProperty)
        {
            return rawProperty.Value.Contains("exp:");
        }

        /// <summary>
        /// Sets the image fileName in the raprpoerty
        /// </summary>
        /// <param name="rawProperty">raw property data</param>
        /// <param name="filename">image filename</param>
        /// <returns>raw property data with a filename</returns>
        public RawProperty SetImageFileName(RawProperty rawProperty, string filename)
        {
            string value = rawProperty.Value;
            if (value != null)
            {
                if (value.Contains("exp:"))
                {
                    // An existing marker is removed first so repeated calls replace it instead of
                    // stacking.
                    value = value.Substring(0, value.IndexOf("exp:") - 1);
                }
                // For example, "url", path "/mirror" and "a.jpg" give "url~exp:/mirror/a.jpg".
                rawProperty.Value = value + "~exp:" + UriUtil.EnsureSlashAtEnd(DataFactory.Instance.MirroringVirtualPath) + filename;
            }
            return rawProperty;
        }

        /// <summary>
        /// Gets the image storage types.
        /// </summary>
        /// <param name="rawProperty">The raw property data.</param>
        /// <returns></returns>
        public ImageStorageTypes GetImportImageStorageTypes(RawProperty rawProperty)
        {
            string value = rawProperty.Value;
            if (value.Contains("exp:"))
            {
                value = value.Substring(0, value.IndexOf("exp:") - 1);
            }
            if (value.Contains("?"))
            {
                value = value.Substring(0, value.IndexOf("?"));
            }
            UrlBuilder urlBuilder = UrlBuilder.ParseUrl(value);
            // Any type other than Filesystem is reported as Database.
            if (urlBuilder.StorageType == ImageStorageTypes.Filesystem)
            {
                return ImageStorageTypes.Filesystem;
            }
            return ImageStorageTypes.Database;
        }

        /// <summary>
        /// Gets the export conversion format.
        /// </summary>
        /// <param name="rawProperty">The raw property.</param>
        /// <returns></returns>
        public ConversionFormat GetExportConversionFormat(RawProperty rawProperty)
        {
            // This type exports no conversion format.
            return null;
        }

        /// <summary>
        /// Sets the import conversion format.
        /// </summary>
        public RawProperty SetImportConversionFormat(RawProperty rawProperty, int formatId)
        {
            // formatId is ignored, and the property comes back unchanged.
            return rawProperty;
        }

        /// <summary>
        /// Initializes the specified arguments for the transform.
        /// If a transfrom is needed to be done do it here. Then pass the RawProperty back.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EPiServer.Core.Transfer.TransformPropertyEventArgs"/> instance containing the event data.</param>
        public RawProperty Initialize(object sender, TransformPropertyEventArgs e)
        {
            return e.PropertySource;
        }

    }
}
