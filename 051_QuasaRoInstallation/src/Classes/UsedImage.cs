using System;
using Se.AlteTec;

namespace QuasaRo.Installation.Classes
{
	/// <summary>
	/// The propety types known so far
	/// </summary>
	public enum PropertyTypes {QuasaRoImage = 1, URLToImage = 2, Unknown = 255}

	/// <summary>
	/// This class represents a image that a specific page uses
	/// </summary>
	public class UsedImage
	{
		private PropertyTypes _propertyType = PropertyTypes.Unknown;
		/// <summary>
		/// "/id_" is tested before "?id=", and "?id=" before "~", so the first marker found decides
		/// which rule reads the number.
		/// </summary>
		private int _iD = -1;

		/// <summary>
		/// Default constructor
		/// </summary>
		public UsedImage(){}

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="url">The URL to the image</param>
		/// <param name="pageID">The page that contains the image</param>		
		public UsedImage(string url, int pageID, int pageDefinitionID, int workPageID):this(url, pageID, pageDefinitionID, workPageID, null)
		{
			
		}

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="url">The URL to the image</param>
		/// <param name="pageID">The page that contains the image</param>		
		public UsedImage(string url, int pageID, int pageDefinitionID, int workPageID, string propertyType)
		{
			URL = url;
			PageID = pageID;
			PageDefinitionID = pageDefinitionID;			
			WorkPageID = workPageID;
			// The parameterless constructor leaves this null, so its PropertyType is always
			// Unknown.
			if(propertyType != null)
				strPropertyType = propertyType.ToLower().Trim();
			else
				strPropertyType = "";
		}

		/// <summary>
		/// The url for the image
		/// </summary>
		public string URL;

		/// <summary>
		/// Number to pages that use this image
		/// </summary>
		public int PageID;

		/// <summary>
		/// Number to page defiinition that use this image
		/// </summary>
		public int PageDefinitionID;

		/// <summary>
		/// The work page id for the image-link
		/// </summary>
		public int WorkPageID;

		private string strPropertyType = null;
		/// <summary>
		/// The property type as rapresented by PropertyTypes
		/// </summary>
		public PropertyTypes PropertyType
		{
			get
			{
				// Only a matched type is cached. An unmatched string stays Unknown and is checked
				// again on each read.
				if(_propertyType == PropertyTypes.Unknown)
				{
					if(strPropertyType != null)
					{
						// The text was lowercased and trimmed in the constructor, so these cases
						// match regardless of case or surrounding spaces.
						switch(string.Intern(strPropertyType))
						{
							case "imagestorenet.imagetype":							
								_propertyType = PropertyTypes.QuasaRoImage;
								break;

							case "episerver.specializedproperties.propertyimageurl":
								_propertyType = PropertyTypes.URLToImage;
								break;
						}
					}
				}

				return _propertyType;
			}
		}

		/// <summary>
		/// The QuasaRo image id for this object
		/// </summary>
		public int ID
		{
			get
			{
				// -1 means not parsed yet. A URL with none of the three markers leaves it at -1,
				// so it is parsed again on every read.
				if(_iD < 0 && URL != null)
				{
					string fixedURL = URL.ToLower();
					string strTemp;

					//Get image number if EPiserver
					if(fixedURL.IndexOf("/id_") > -1)
					{
						//Get image number
						int imageIndex = fixedURL.IndexOf("/id_") + 4;
						strTemp = "";
						// Only the digits right after the marker are taken, so
						// ".../id_123/pic.jpg" gives 123.
						for(int checkIndex = imageIndex; checkIndex < fixedURL.Length; checkIndex++)
						{
							if(fixedURL[checkIndex] >= '0' && fixedURL[checkIndex] <= '9')
								strTemp = strTemp + fixedURL[checkIndex];
							else
								break;
						}					
						// A marker with no digits after it gives an empty string here.
						_iD = StringUtil.ToInt32(strTemp, 0);
					}					
					else if(fixedURL.IndexOf("?id=") > -1)
					{
						//Get image number
						int imageIndex = fixedURL.IndexOf("?id=") + 4;
						strTemp = "";
						for(int checkIndex = imageIndex; checkIndex < fixedURL.Length; checkIndex++)
						{
							if(fixedURL[checkIndex] >= '0' && fixedURL[checkIndex] <= '9')
								strTemp = strTemp + fixedURL[checkIndex];
							else
								break;
						}					
						_iD = StringUtil.ToInt32(strTemp, 0);
					}
					else if(fixedURL.IndexOf("~") > -1)
					{
						// "a~42~b" gives 42 from the part after the first '~'. Only that part is
						// parsed, and the rest is ignored.
						var parts = fixedURL.Split('~');
						if(parts.Length > 1)
							_iD = StringUtil.ToInt32(parts[1], 0);
						else
							_iD = 0;
					}

				}

				return _iD;
			}
		}
	}
}
