using System;
using ImageStoreNET.Classes.Data;
using ImageStoreNET.Developer.Core;

namespace ImageStoreNET.Developer.Core
{
	/// <summary>
	/// This is an application encapsulation of the MetaData object.
	/// </summary>
	public class IVMetaData
	{
		/// <summary>
		/// Every member reads or writes through this wrapped object; the value and name getters
		/// cache on first read.
		/// </summary>
		internal MetaData _metaData;
		private int _id;
		private string _value = null;
		private string _name = null;
		private string _description = null;
		private string _originalName = null;

		/**<summary>Gets or sets metadata value for a language</summary>*/
		public  string this[string language]
		{
			get {return _metaData[language];}
			set
			{
				_metaData[language] = value;
			}
		}

		/**<summary>The id of the metadata</summary>*/
		public int Id
		{
			get 
			{ 
				// Zero means not yet loaded, so an id that really is zero is fetched again each
				// time.
				if(_id == 0)
				{
					_id = _metaData.MetaDataId;
				}
				return _id; 
			}
		}

		/**<summary>The metadata value for the current language context</summary>*/
		public string Value
		{
			get 
			{
				// Cached on first read; later changes through the indexer do not update Value.
				return _value ?? (_value = _metaData.Value);
			}
		}

		/**<summary>The neutral metadata value</summary>*/
		public string DefaultValue
		{
			get 
			{
				// A null language key addresses the neutral value.
				return _metaData[null];
			}
			set
			{
				_metaData[null] = value;
			}
		}

		/**<summary>The metadata name</summary>*/
		public string Name
		{
			get 
			{
				return _name ?? (_name = _metaData.TranslatedName);
			}
		}

		/**<summary>The metadata description</summary>*/
		public string Description
		{
			get 
			{ 
				if(_description == null)
				{
					_description = _metaData.Description;
				}
				return _description; 
			}
		}

		/**<summary>Returns true if the metadata must be entered</summary>*/
		public bool IsMandatory
		{
			get
			{
				// Mandatory when required either on the item or on the album level.
				return _metaData.MustBeEntered || _metaData.AlbumMustBeEntered;
			}
		}

		/**<summary>The metadata original name (English)</summary>*/
		public string OriginalName
		{
			get 
			{
				if(_originalName == null)
				{
					_originalName = _metaData.Name;
				}
				return _originalName; 
			}
		}
		
		internal IVMetaData(MetaData metaData)
		{
			if(metaData == null)
			{
				// Throws NullReferenceException rather than ArgumentNullException for a null
				// argument.
				throw new NullReferenceException("Parameter metaData can not be null");
			}
			_metaData = metaData;
		}

		/**<summary>Object constructor that takes an id and a value</summary>*/
		public IVMetaData(int id, string value) : this(id, value, null)
		{
		}
		/**<summary>Object constructor that takes an id and a value for a given language (uses current if language is null)</summary>*/
		public IVMetaData(int id, string value, string language)
		{			
			MetaData metaData = DataFactory.Instance.MetaData.GetMetaDataByMetaDataId(id);
			if(metaData == null)
			{
				throw new ArgumentException("MetaData was not found","id");
			}
			// Works on a clone so setting the value does not alter the shared metadata definition.
			_metaData = metaData.Clone();
			_metaData[language] = value;
		}
	}
}
