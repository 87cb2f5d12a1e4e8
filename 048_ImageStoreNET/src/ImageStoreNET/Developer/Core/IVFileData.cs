using System;
using System.Linq;
using EPiServer.Web.Hosting.Versioning;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.CMS.Data;
using ImageStoreNET.CMS.EPiServer;
using ImageStoreNET.Developer.Security;
using EPiServer.Core;
using System.IO;

namespace ImageStoreNET.Developer.Core
{
    /// <summary>
    /// Contains data about an image file, such as filename, width, height etc
    /// </summary>
    public class IVFileData : IFileHandler
    {
        #region Private variables

        private DataObject _dataObject;
        private int _id;
        private string _filename;
        private string _colorDepth;
        private string _colorSpace;
        private string _extension;
        private string _metaDataDefaultValue;
        private string _altText;
        private int _albumId;
        private IVAlbumData _album;
        private string _albumName;
        private string _linkURL;
        private  User _user;
        private IVCategoryCollection _categories;
        private IVMetaDataCollection _metaDataCollection;
        private IVConversionFormatCollection _conversionFormatCollection;

        private IVUrlBuilder _ub = new IVUrlBuilder();

        #endregion

        #region Public properties

        /// <summary>
        /// Gets a unique file identifier.
        /// </summary>
        public int Id
        {
            get
            {
                // Zero doubles as "not loaded", so an id of zero would be fetched again on every
                // access.
                if (_id == 0)
                    _id = _dataObject.Id;
                return _id;
            }
        }

        /// <summary>
        /// Gets the filename of the image file.
        /// </summary>
        public string FileName
        {
            get
            {
                if (_filename == null)
                    _filename = _dataObject.OriginalFilename;
                return _filename;
            }
        }

        /// <summary>
        /// Gets whether or not the file is an image
        /// </summary>
        public bool IsImage
        {
            get
            {
                return _dataObject.IsImage;
            }
        }

        /// <summary>
        /// Gets the file width in pixels
        /// </summary>
        public int Width
        {
            get
            {
                return _dataObject.Width;
            }
        }

        /// <summary>
        /// Gets the file height in pixels
        /// </summary>
        public int Height
        {
            get
            {
                return _dataObject.Height;
            }
        }

        /// <summary>
        /// Gets the number of bits per pixel in the image file
        /// </summary>
        public string ColorDepth
        {
            get
            {
                if (_colorDepth == null)
                    _colorDepth = _dataObject.FormatInfo.Depth;
                return _colorDepth;
            }
        }

        /// <summary>
        /// Gets the resolution in dots per inch
        /// </summary>
        public int Resolution
        {
            get
            {
                return _dataObject.FormatInfo.Resolution;
            }
        }

        /// <summary>
        /// Gets the color space, e.g. sRGB
        /// </summary>
        public string ColorSpace
        {
            get
            {
                if (_colorSpace == null)
                    _colorSpace = _dataObject.FormatInfo.ColorSpace;
                return _colorSpace;
            }
        }

        /// <summary>
        /// Gets the filename extension, e.g. .gif, .jpg or .png
        /// </summary>
        public string Extension
        {
            get
            {
                if (_extension == null)
                    _extension = _dataObject.FormatInfo.Extension;
                return _extension;
            }
        }

        /// <summary>
        /// Gets the file size in bytes
        /// </summary>
        public long FileSize
        {
            get
            {
                return _dataObject.FormatInfo.FileSize;
            }
        }

        /// <summary>
        /// Gets the title of the image file.
        /// </summary>
        public string Title
        {
            get
            {
                if (_metaDataDefaultValue == null)
                    _metaDataDefaultValue = _dataObject.MetaDataDefaultValue;
                return _metaDataDefaultValue;
            }
        }

        /// <summary>
        /// Gets the alternative text for the file.
        /// </summary>
        public string AltText
        {
            get
            {
                if (_altText == null)
                    _altText = _dataObject.AltText;
                return _altText;
            }
        }

        /// <summary>
        /// Gets the album identifier of the album displayed in the Origin property. This property will only ever return the id of one album.
        /// </summary>
        public int AlbumId
        {
            get
            {
                // Zero means not yet read, same as for Id.
                if (_albumId == 0)
                    _albumId = _dataObject.AlbumId;
                return _albumId;
            }
        }

        /// <summary>
        /// Gets the album data object for the file's origin album
        /// </summary>
        public IVAlbumData Album
        {
            get
            {
                if (_album == null)
                    _album = new IVAlbumData(_dataObject.Album);
                return _album;
            }
        }

        /// <summary>
        /// Gets the name of the album displayed in the Origin property. This property will only ever return the name of one album.
        /// </summary>
        public string AlbumName
        {
            get
            {
                if (_albumName == null)
                    _albumName = _dataObject.TranslatedAlbumName;
                return _albumName;
            }
        }

        /// <summary>
        /// Gets the URL to the file
        /// </summary>
        public string LinkURL
        {
            get
            {
                if (_linkURL == null) 
                {
                    // The builder is shared per instance, but the URL is built only once.
                    _ub.Id = Id;
                    _linkURL = _ub.ToString();
                }
                return _linkURL;
            }
        }

        /// <summary>
        /// Gets the user object representing the user who created the file
        /// </summary>
        public User CreatedBy
        {
            get
            {
                // GetUser returns null for unknown names, and a null result is looked up again on
                // the next access.
                if (_user == null)
                    _user = DataFactory.Instance.ISecurity.GetUser(_dataObject.UserName);
                return _user; 
            }
        }

        /// <summary>
        /// Gets the collection of categories the file belongs to
        /// </summary>
        public IVCategoryCollection Categories
        {
            get
            {
                if (_categories == null)
                    _categories = new IVCategoryCollection(_dataObject.Categories);
                return _categories;
            }
            set { _categories = value; }
        }

        /// <summary>
        /// Gets a collection of Metadata
        /// </summary>
        public IVMetaDataCollection MetaData
        {
            get
            {
                if (_metaDataCollection == null)
                    _metaDataCollection = new IVMetaDataCollection(_dataObject.MetaData);
                return _metaDataCollection;
            }
        }

        /// <summary>
        /// Gets a collection of conversion formats for the file
        /// </summary>
        public IVConversionFormatCollection ConversionFormats
        {
            get 
            {
                // Formats are loaded only for images. Non-images get an empty collection that is
                // still cached.
                if (_conversionFormatCollection == null  && IsImage) // Avoid duplicate calls to db
                { 
                    ConversionFormatList conversionFormats = new ConversionFormatList();
                    DataFactory.Instance.GetConversionFormats(conversionFormats, this.AlbumId);
                    _conversionFormatCollection = new IVConversionFormatCollection(conversionFormats, Id);
                } else if (_conversionFormatCollection == null) { 
                    _conversionFormatCollection = new IVConversionFormatCollection();
                }
                return _conversionFormatCollection;
            }
        }


        /// <summary>
        /// Returns the first date the file was added to QuasaRo
        /// </summary>
        public System.DateTime Created
        {
            get
            {
                return _dataObject.DateAdded;
            }
        }

        /// <summary>
        /// Returns whether or not the file is archived
        /// </summary>
        public bool IsArchived
        {
            get
            {
                return _dataObject.IsArchived;
            }
        }

        public string Name
        {
            get { return Title; }
        }

        /// <summary>
        /// Returns the last date the file was updated 
        /// </summary>
        public DateTime Changed
        {
            get
            {
                // With no history, the creation date counts as the last change. Any error while
                // sorting falls back to it too.
                if (_dataObject.History == null || _dataObject.History.Count == 0)
                    return Created;
                try
                {
                    return _dataObject.History.Cast<DataObjectHistory>().ToList().OrderByDescending(x => x.DateChanged.DateTime).First().DateChanged.DateTime;
                }
                catch
                {
                    return Created;
                }
            }
        }

        /// <summary>
        /// Returns size in bytes of the file
        /// </summary>
        public long Length
        {
            get { return this._dataObject.FormatInfo.FileSize;  }
        }

        #endregion

        #region Constructors

        internal IVFileData(int id)
        {
            DataObject dataObject;
            DataFactory.Instance.GetDataObject(id, out dataObject);
            // Fails fast so every property can assume the wrapped data object is present.
            if (dataObject == null)
                throw new IVFileNotFoundException (string.Format("File with id {0} was not found", id));
            _dataObject = dataObject;
        }

        internal IVFileData(DataObject dataObject)
        {
            if (dataObject == null)
                throw new NullReferenceException("Parameter dataObject can not be null");
            _dataObject = dataObject;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Tests for the specified access level
        /// Returns true if the user has the specified access rights on the file. 
        /// Returns false if the current user does not have the specified access rights on the file.
        /// Please note that this method only returns direct user access rights - thus, right inheritance is not respected and a false may be returned even if the user eventually has right through inheritance.
        /// </summary>
        /// <param name="access">Which access level to query for</param>
        /// <returns></returns>
        public bool QueryDistinctAccess(IVAccessLevel access)
        {
            // NoAccess is always granted. Only ReadAccess is tested; every other level returns
            // false.
            if (access == IVAccessLevel.NoAccess)
                return true;
            int userRights = DataFactory.Instance.GetDirectUserRights(_dataObject.AlbumId, DataFactory.Instance.ISecurity.CurrentUser()); 
            switch (access)
            {
                case IVAccessLevel.ReadAccess:
                    // Bit 16 is the read flag in the direct rights mask. Rights inherited from
                    // elsewhere are not considered.
                    return (userRights & 16) == 16;
                default:
                    return false;
            }
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Returns IVFileData for given property with read access.
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        public static IVFileData Parse(object property)
        {
            return Parse(property, IVAccessLevel.ReadAccess);
        }

        /// <summary>
        /// Returns IVFileData for given property, access checked with specified access level.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="accessLevel"></param>
        /// <returns></returns>
        public static IVFileData Parse(object property, IVAccessLevel accessLevel)
        {
            string url;
            string altText = null;
            if (property is string)
            {
                url = property as string;
            }
            else if ("ImageType".Equals(property.GetType().ToString()) || "ImageStoreNET.ImageType".Equals(property.GetType().ToString()))
            {
                url = ((PropertyString)property).Value == null ? null : ((PropertyString)property).Value.ToString();
                if (url != null && url.IndexOf("?") > -1)
                {
                    string axImageQueryString = url.Substring(url.IndexOf("?") + 1);
                    // The query string is split on '~', and the third part, when present, is the
                    // alt text.
                    string[] axQueryParts = axImageQueryString.Split(new Char[] { '~' });
                    if (axQueryParts.Length > 2)
                    {
                        altText = axQueryParts[2];
                    }
                }
            }
            else
            {
                // Throws for a null property too, since calling GetType on null fails.
                throw new Exception("Not a valid QuasaRo property");
            }

            // Null is returned when the URL cannot be parsed.
            IVUrlBuilder _ub = IVUrlBuilder.ParseUrl(url);
            if (_ub != null)
            {
                IVFileData ret = IVDataFactory.GetFile(_ub.Id, accessLevel);

                // Set altText taken from the image property's querystring
                if (altText != null)
                    ret._altText = altText;
                return ret;
            }

            return null;            
        }
        #endregion

        #region IFileHandler Members

        public void Delete()
        {
            // Unified File System writes, moves and reads are rejected; this type only exposes
            // metadata.
            throw new ApplicationException("QuasaRo does not support delete with Unified File System");
        }

        public void MoveTo(IDirectoryHandler dir)
        {
            throw new ApplicationException("QuasaRo does not support move with Unified File System");
        }

        public void Rename(string newName)
        {
            throw new ApplicationException("QuasaRo does not support rename with Unified File System");
        }

        public Stream OpenRead()
        {
            throw new ApplicationException("QuasaRo does not support read with Unified File System");
        }

        public Stream OpenWrite()
        {
            throw new ApplicationException("QuasaRo does not support upload with Unified File System");
        }

        #endregion

    }
}
