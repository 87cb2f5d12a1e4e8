/*
 * Maps a mirrored page property to a handler by its type name. MirroringPropertyComplexMedia
 * handles complex-media values, which start with a file id before the first comma. Exported values
 * also carry an "exp:" marker followed by a virtual file path.
 */
using System;
using EPiServer.Core;
using EPiServer.SpecializedProperties;

using ImageStoreNET;
using ImageStoreNET.Developer.WebControls;

using ImageStoreNET.Classes.Data;
using ImageStoreNET.Classes.Util;
using EPiServer.Core.Transfer;
using System.IO;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace QuasaRo.EPiServer6.Mirroring
{
    class MirroringPropertyFactory
    {
        public static IMirroringProperty GetProperty(RawProperty rawProp) {
            // Matching is on the full type name string; any type not listed yields null.
            switch (rawProp.TypeName) {
                case "ImageStoreNET.ImageType":
                    return new MirroringPropertyImageType();
                case "ImageStoreNET.Developer.WebControls.PropertyQuasaRoFile":
                    return new MirroringPropertyQuasaRoFile();
                case "ImageStoreNET.Developer.WebControls.PropertyQuasaRoComplexMedia":
                    return new MirroringPropertyComplexMedia();
                case "ImageStoreNET.Developer.WebControls.PropertyQuasaRoAlbum":
                    return new MirroringPropertyAlbum();
                case "ImageStoreNET.Developer.WebControls.PropertyQuasaRoURL":
                    return new MirroringPropertyURL();
                case "ImageStoreNET.Developer.WebControls.PropertyQuasaRoFileList":
                    return new MirroringPropertyQuasaRoFileList();
                case "EPiServer.SpecializedProperties.PropertyXhtmlString":
                    return new MirroringPropertyFreeText();
            }
            return null;
        }
    }
    class MirroringPropertyComplexMedia : IMirroringProperty
    {

        #region IMirroringProperty Members

        public DataObject GetDataObject(RawProperty rawProperty) {
            try {
                // The id is the text before the first comma, e.g. "12,rest" gives 12. A missing
                // comma or non-numeric text throws and is caught, so the caller gets null.
                int id = int.Parse(rawProperty.Value.Substring(0, rawProperty.Value.IndexOf(",")));
                DataObject dataObject;
                DataFactory.Instance.GetDataObject(id, out dataObject);
                return dataObject;
            } catch {
                return null;
            }
        }

        public System.IO.FileInfo GetExportingFile(RawProperty rawProperty) {
            try {
                UrlBuilder ub = UrlBuilder.Create();
                // Builds the image URL for the id and resolves it to the file on disk; any failure
                // returns null.
                ub.Id = int.Parse(rawProperty.Value.Substring(0, rawProperty.Value.IndexOf(",")));
                return ImageStoreNET.Classes.Handlers.ImageHandler.ParseUrlAndGetImage(ub.ToString()).File;
            }
            catch {
                return null;
            }
        }

        public string GetVirtualFilename(RawProperty rawProperty) {
            string value = rawProperty.Value;
            // Returns whatever follows the last "exp:" marker, which SetImageFileName wrote there.
            return value.Substring(value.LastIndexOf("exp:") + 4); 
        }

        public RawProperty SetNewId(RawProperty rawProperty, string newId) {
            string value = rawProperty.Value;
            // The export suffix is dropped before swapping the id. For example,
            // "12,abcexp:/m/x.jpg" with newId "40" becomes "12,abc" and then "40,abc".
            if (value.Contains("exp:")) {
                value = value.Substring(0, value.IndexOf("exp:"));
            }
            value = newId + value.Substring(value.IndexOf(","));
            rawProperty.Value = value;

            return rawProperty;
        }

        /// <summary>
        /// IsImported and IsExported are exact opposites: a value counts as exported while it still
        /// contains "exp:".
        /// </summary>
        public bool IsImported(RawProperty rawProperty) {
            return !rawProperty.Value.Contains("exp:");
        }

        public bool IsExported(RawProperty rawProperty) {
            return rawProperty.Value.Contains("exp:");
        }

        public RawProperty SetImageFileName(RawProperty rawProperty, string filename) {
            string value = rawProperty.Value;
            if (value != null) {
                // Any earlier export suffix is removed first, so repeated calls never stack
                // markers. The mirroring path is forced to end in a slash before the filename is
                // appended.
                if (value.Contains("exp:")) {
                    value = value.Substring(0, value.IndexOf("exp:"));
                }
                rawProperty.Value = value + "exp:" +
                    Beldavia.UriUtil.EnsureSlashAtEnd(DataFactory.Instance.MirroringVirtualPath) + 
                    filename;
            }
            return rawProperty; 
        }

        /// <summary>
        /// These remaining members are fixed: local file storage, no export format, no change on
        /// import format, and Initialize hands back the source property unchanged.
        /// </summary>
        public ImageStorageTypes GetImportImageStorageTypes(RawProperty rawProperty) {
            return ImageStorageTypes.LocalFileSystem;
        }

        public ConversionFormat GetExportConversionFormat(RawProperty rawProperty) {
            return null;
        }

        public RawProperty SetImportConversionFormat(RawProperty rawProperty, int formatId) {
            return rawProperty;
        }
        
        public RawProperty Initialize(object sender, TransformPropertyEventArgs e) {
            return e.PropertySource;
        }
        #endregion
    }
}
