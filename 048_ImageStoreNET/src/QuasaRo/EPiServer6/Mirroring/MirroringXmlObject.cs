using System;
using ImageStoreNET.Classes.Data;

namespace QuasaRo.EPiServer6.Mirroring
{
    /// <summary>
    /// Describes an exported file for mirroring.
    /// </summary>
    [Serializable]
    public class MirroringXmlObject
    {

        #region Constructors (1) 

        /// <summary>
        /// Creates an instance of MirroringXmlObject
        /// </summary>
        public MirroringXmlObject()
        {

        }

        #endregion Constructors 

        #region Properties (10) 


        /// <summary>
        /// [Serializable] makes binary serialization copy these fields. XML serialization instead
        /// uses the public read-write properties and the public parameterless constructor, so
        /// renaming a property changes the element name.
        /// </summary>
        private string _fileName;
        private string _originalFileName;
        /// <summary>
        /// Stays DateTime.MinValue until set.
        /// </summary>
        private DateTime _dateAdded;
        private long _fileSize;
        private string _albumPath;
        private string _albumDescription;
        /// <summary>
        /// These lists stay null until set.
        /// </summary>
        private CategoryList _categories;
        private MetaDataList _metadataList;

        /// <summary>
        /// Formats of the whole album, while the field below holds at most one format for the file
        /// itself.
        /// </summary>
        private ConversionFormatList _albumConversionFormatCollection;
        /// <summary>
        /// Exposed as ConversionFormat, and null when the file has no format.
        /// </summary>
        private ConversionFormat _cftList;

        /// <summary>
        /// Gets or sets the name of the exporting file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                _fileName = value;
            }
        }

        /// <summary>
        /// Gets or sets the name of the original file.
        /// </summary>
        /// <value>The name of the original file.</value>
        public string OriginalFileName
        {
            get
            {
                return _originalFileName;
            }
            set
            {
                _originalFileName = value;
            }
        }

        /// <summary>
        /// Date the file is added
        /// </summary>
        public DateTime DateAdded
        {
            get
            {
                return _dateAdded;
            }
            set
            {
                _dateAdded = value;
            }
        }

        /// <summary>
        /// Size of the exporting file
        /// </summary>
        public Int64 FileSize
        {
            get
            {
                return _fileSize;
            }
            set
            {
                _fileSize = value;
            }
        }

        /// <summary>
        /// Path of the exporting album.
        /// </summary>
        public string AlbumPath
        {
            get
            {
                return _albumPath;
            }
            set
            {
                _albumPath = value;
            }
        }


        /// <summary>
        /// Description of exporting album
        /// </summary>
        public string AlbumDescription
        {
            get
            {
                return _albumDescription;
            }
            set
            {
                _albumDescription = value;
            }
        }

        /// <summary>
        /// The categories for the file
        /// </summary>
        public CategoryList CategoryCollection
        {
            get
            {
                return _categories;
            }
            set
            {
                _categories = value;
            }
        }

        /// <summary>
        /// Metadata for the file
        /// </summary>
        public MetaDataList MetaDateCollection
        {
            get
            {
                return _metadataList;
            }
            set
            {
                _metadataList = value;
            }
        }

        /// <summary>
        /// conversion formats associated with the album
        /// </summary>
        public ConversionFormatList AlbumConversionFormatCollection
        {
            get
            {
                return _albumConversionFormatCollection;
            }
            set
            {
                _albumConversionFormatCollection = value;
            }
        }

        /// <summary>
        /// The conversion format for the file if any
        /// </summary>
        public ConversionFormat ConversionFormat
        {
            get
            {
                return _cftList;
            }
            set
            {
                _cftList = value;
            }
        }

        #endregion Properties 
    }
}
