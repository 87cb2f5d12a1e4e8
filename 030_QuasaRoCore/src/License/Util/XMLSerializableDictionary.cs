/*
 * A string-to-string dictionary built on CollectionBase, so it serializes to XML as a list of
 * items with key and value attributes. Lookups scan the items one by one. When IgnoreCaseForKeys
 * is set, which is the default, both sides are compared lowercased. OnInsert rejects values that
 * are not items and keys already present under the current case rule, so inserted keys stay
 * unique.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace QuasaRo.Core.License.Util
{
	public class XMLSerializableDictionary : CollectionBase
	{
		/// <summary>
		/// XmlIgnore keeps this string indexer out of serialization. Setting a missing key appends
		/// a new item, and setting an existing key updates its value in place.
		/// </summary>
		[XmlIgnore]
		public string this[ String key ]
		{
			get
			{
				var item = GetItem( key );

				return item?.Value;
			}
			set
			{
				var item = GetItem( key );
				if ( item == null )
				{
					item = new XMLSerializableDictionaryItem( key, value );
					List.Add( item );
				}
				else
				{
					item.Value = value;
				}
			}
		}

		
		public XMLSerializableDictionaryItem this[int index]
		{
			get { return (XMLSerializableDictionaryItem)List[index]; }
			// Assignment by index goes through CollectionBase's set path, not OnInsert, so no
			// duplicate-key check runs here.
			set { List[index] = value; }
		}

		
		private bool _ignoreCaseForKeys=true;

		[XmlAttribute("ignoreCaseForKeys")]
		public bool IgnoreCaseForKeys
		{
			get { return _ignoreCaseForKeys; }
			set { _ignoreCaseForKeys = value; }
		}

		public XMLSerializableDictionary()
		{
		}

		public XMLSerializableDictionary( bool ignoreCaseForKeys )
		{
			_ignoreCaseForKeys = ignoreCaseForKeys;
		}

		private XMLSerializableDictionaryItem GetItem( string key )
		{
			key = GetInternalKey( key );
			foreach ( XMLSerializableDictionaryItem item in this )
			{
				// Both keys are normalized first. For example, with ignore case on, "Key" and
				// "KEY" both become "key" and match.
				if ( GetInternalKey( item.Key ) == key ) return item;
			}
			return null;
		}


		public void Add( System.String key, System.String value )
		{
			this[ key ] = value;
		}

		public	int  Add( XMLSerializableDictionaryItem item )
		{
			return List.Add( item );
		}

		public void Remove( XMLSerializableDictionaryItem item )
		{
			List.Remove( item );
		}

		public bool Contains( string key )
		{
			return ( GetItem( key ) != null );
		}

		private string GetInternalKey( string key )
		{
			// ToLower uses the current culture, and a null key throws at this call.
			if ( IgnoreCaseForKeys )
				return key.ToLower();
			return key;
		}

		protected override void OnInsert( int index, object value )
		{
			if ( !( value is XMLSerializableDictionaryItem ) )
			{
				throw new ArgumentException( "Can't add objects other than XMLSerializableDictionaryItem in this collection" );
			}
			XMLSerializableDictionaryItem item = (XMLSerializableDictionaryItem) value;
			// For example, with ignore case on, adding "a" after "A" throws here.
			if ( Contains( item.Key ) )
			{
				throw new ArgumentException( "This item already exists in the collection" );
			}
			base.OnInsert( index, value );
		}
		
	}

	public class XMLSerializableDictionaryItem
	{

		[XmlAttribute("key")]
		public string Key;

		[XmlAttribute("value")]
		public string Value;

		public XMLSerializableDictionaryItem()
		{
		}

		public XMLSerializableDictionaryItem( string key, string value )
		{
			Key = key;
			this.Value = value;
		}

	}

}
