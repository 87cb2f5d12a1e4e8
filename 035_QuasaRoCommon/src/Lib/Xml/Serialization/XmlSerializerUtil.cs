using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Reflection;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Common.Lib.Xml.Serialization
{
	#region Custom Serialization
	/// <summary>
	/// Defines a helper that handles cyclic serialization graphs
	/// of objects that cannot be marked as [Serializable]. Usually
	/// these would be objects such as <see cref="System.Windows.Forms.TreeNode" />
	/// where the object itself is MarshalByRef serialialized and the
	/// rest of the graph is serialized.
	/// 
	/// Implements custom serialization of cyclic object graphs.
	/// Keeps track of objects being handed in
	/// and persisted out into a Xml file.
	/// </summary>
	[Serializable]
	public class XmlSerializerUtil
	{
		#region Default ItemReference Serialization Handling
		/// <summary>
		/// Created on first use through LogUtil; the null-conditional calls below tolerate a null
		/// logger.
		/// </summary>
		private static ILogger _logger;
		private static ILogger Logger => _logger ??= LogUtil.Logger<XmlSerializerUtil>();

		/// <summary>
		/// We need to keep track of the cache we are in using a thread static because we are a static dependency
		/// We can't use the Load/BeginSerialize/EndSerialize/Store/Retrieve to keep track of cache, because they
		/// don't provide a common instance, since they're static. This is used to work around the problem.
		/// </summary>
		[ThreadStatic]
	    private static XmlSerializerCache _cache;

		/// <summary>
		/// Since the _cache is static across all calls it could happen that the _cache could not 
		/// be accesse because it's in use by other threads. This value stores the original reference value that emitted
		/// the cache. When neither is present we know that the _cache is gone.
		/// </summary>
		[ThreadStatic]
	    private static object _cacheReference;

	    /// <summary>
	    /// Holds the cache reference comparer.
	    /// </summary>
	    private static IReferenceObjectComparer _referenceComparer;

	    /// <summary>
	    /// Date time serialization format to ensure that all times get serialized/deserialized
        /// properly including the timezone.
	    /// </summary>
	    private const string DateTimeSerializationFormat = "yyyy-MM-dd HH:mm:ss.fffffffzzz";

	    /// <summary>
        /// Holds the reference comparer to use to determine if it is the correct reference to use in the serializer cache
	    /// </summary>
	    public static IReferenceObjectComparer ReferenceComparer
	    {
		    get
		    {
			    // The field is read once into a local so a concurrent setter cannot hand back a
			    // half-built comparer; two threads may each build one, and the last write wins.
			    var referenceComparer = _referenceComparer;
			    if (referenceComparer != null)
				    return referenceComparer;

			    referenceComparer = new ReferenceObjectComparer();
				((ReferenceObjectComparer)referenceComparer).Add(new XmlTextWriterReferenceObjectComparer());
				((ReferenceObjectComparer)referenceComparer).Add(new XmlReaderReferenceObjectComparer());
				// Publish only after both comparers are added, so no caller sees an empty comparer
				// list.
				_referenceComparer = referenceComparer;

			    return referenceComparer;
		    }
	    }

	    /// <summary>
	    /// Adds an item into the ItemReference cache.
	    /// </summary>
	    /// <param name="o"></param>
	    public static void AddItemReference(object o, object cacheReference)
	    {
		    // When no cache exists yet, o becomes the start item and cacheReference must be
		    // non-null, or CreateCache throws.
		    GetCache(o, false, cacheReference).Add(o);
	    }

	    /// <summary>
	    /// Retrievs an item either from cache or from the supplied Xml
	    /// reader.
	    /// </summary>
	    /// <param name="reader"></param>
	    /// <returns></returns>
	    public static object GetItemReference(XmlReader reader)
	    {
		    // Without a refId attribute the element carries a full object rather than a
		    // back-reference, and null tells the caller to deserialize it.
		    string idString = reader.GetAttribute("refId");

		    if (idString == null)
			    return null;

		    // A reference element has no content, so the reader is moved past it before the cached
		    // object is returned.
		    reader.Read();
		    reader.MoveToContent();

		    // Throws FormatException on a non-numeric refId; a well-formed id that was never
		    // cached is left to the cache lookup.
		    int id = Int32.Parse(idString);
		    return GetItemByReference(id);
	    }		

	    /// <summary>
	    /// Stores an item reference into the cache or writes it into
	    /// elment into the Xml writer.
	    /// </summary>
	    /// <param name="o"></param>
	    /// <param name="writer"></param>
	    /// <returns></returns>
	    public static bool StoreItemReference(object o, XmlWriter writer)
	    {
		    int id;
		    // The writer doubles as the cache reference, so a different writer stream resets the
		    // per-thread cache.
		    bool newItem = EnsureInCache(o, out id, writer);

		    // True means this is the first time o appears in the graph and it must be written in
		    // full; a repeat writes only a reference.
		    if( newItem )
		    {
			    return true;
		    }

		    // write object reference instead
			// The refId is written as an attribute, so the writer must still be positioned
			// inside an open start element.
			if (writer != null && o != null)
			    writer.WriteAttributeString("refId", id.ToString());

		    return false;
	    }

	    /// <summary>
	    /// Called when an item is done being serialized and we no longer
	    /// need to keep track of the cache - if we are at the top, we
	    /// delete the cache - otherwise we simply exit.
	    /// </summary>
	    /// <param name="o"></param>
	    public static void ItemReferenceDone(object o)
	    {
		    // if we're at the top of the serialize tree we can dump the references
		    if ( GetCache(null, true, null).StartItem == o)
			    DeleteCache();
	    }

	    /// <summary>
	    /// Retrieves the cache. Creates a new one when needed based
        /// on an object.
	    /// </summary>
	    /// <param name="o">Object is needed only when a new one is created</param>
        /// <param name="cacheReference">Cache reference</param>
	    /// <returns></returns>
	    private static XmlSerializerCache GetCache(object o = null, bool forSerialization = true, object cacheReference = null)
	    {
			// A mismatched reference means a new, unrelated serialization started on this thread
			// while an old cache was left behind; it is dropped so ids from the two runs never
			// mix.
			if(cacheReference != null && _cache != null && !ReferenceComparer.AreSameReferenceObject(cacheReference, _cacheReference))
			{
				// Logs type and hash code only, since the reference objects themselves may not be
				// printable.
				Logger?.LogWarning($"Reference objects don't match Old ref: {_cacheReference.GetType().AssemblyQualifiedName}:{_cacheReference.GetHashCode()} New ref:{cacheReference.GetType().AssemblyQualifiedName}:{cacheReference.GetHashCode()}");
				DeleteCache();
			}

			// A null cache with a null o can only mean a lookup without any preceding store or
			// InitCacheForReading, which is reported as ArgumentNullException.
			if (_cache == null )
		    {			    
			    if (o == null)
				    throw new ArgumentNullException(nameof(o));

				CreateCache(cacheReference, o, forSerialization);
		    }

		    return _cache;
	    }

        /// <summary>
        /// Creates a new cache with a reference object
        /// </summary>
        /// <param name="cacheReference"></param>
        /// <param name="o"></param>
        private static void CreateCache(object cacheReference, object o, bool forSerialization)
	    {
			// Every cache must have an owner reference, or the mismatch check in GetCache could
			// never tell two runs apart.
			if (cacheReference == null)
				throw new ArgumentNullException(nameof(cacheReference));

			_cacheReference = cacheReference;
			_cache = new XmlSerializerCache(o, forSerialization);
	    }

		/// <summary>
		/// Deletes the current cache if one exists.
		/// </summary>
        public static void DeleteCache()
	    {
		    // Cleared before the null check so a stale owner never outlives its cache.
		    _cacheReference = null;

		    if (_cache == null)
			    return;

		    // The cache is disposed before the thread-static field is released, so it does not
		    // linger until collection.
		    _cache.Dispose();
		    _cache = null;
	    }

	    /// <summary>
	    /// Retrieves a value from the cache given an id.
	    /// </summary>
	    /// <param name="id"></param>
	    /// <returns></returns>
	    private static object GetItemByReference(int id)
	    {
		    return GetCache(null, true, null).GetObject(id);
	    }

	    /// <summary>
	    /// Adds a new object to the cache or Xml stream.
	    /// </summary>
	    /// <param name="o"></param>
	    /// <param name="cacheReference"></param>
	    /// <returns></returns>
	    private static bool EnsureInCache(object o, out int id, object cacheReference)
	    {
		    id = 0;

		    // Null is never cached and reports not-new with id 0, so StoreItemReference writes
		    // nothing for it.
		    if (o == null)
			    return false;

		    return GetCache(o, true, cacheReference).EnsureInCache(o, out id);
	    }

        /// <summary>
        /// Loads the cache with an object and makes it ready to receive items.
        /// Call only ONCE before any of the serialization methods are called!
        /// Unlike BeginSerialize no root write element is written
        /// </summary>
        /// <param name="refObject">The object to serialize</param>
        public static void InitCacheForReading(object refObject)
        {
            // Only one cache can exist per thread; a second init would silently replace ids still
            // in use by an unfinished read.
            if (_cache != null)
                throw new ApplicationException("A XmlSerializerCache already exists in the thread.");

	        if (refObject == null)
		        throw new ArgumentNullException(nameof(refObject));

            // Reading creates the cache with no start item, so ItemReferenceDone never matches and
            // the caller must call DeleteCache itself.
            CreateCache(refObject, null, false);
        }
        #endregion Default ItemReference Serialization Handling

        #region Xml Serialization helpers
        /// <summary>
        /// Number format info used for serializing decimal data to avoid
		/// locale specific issues	
        /// </summary>
        private static NumberFormatInfo DecimalNumberFormatInfo => _decimalNumberFormatInfo ??=  NumberFormatInfo.InvariantInfo;

	    /// <summary>
	    /// Invariant culture keeps decimal separators as '.', e.g. 1.5m is written as "1.5" even
	    /// under a comma locale.
	    /// </summary>
	    private static NumberFormatInfo _decimalNumberFormatInfo;

	    /// <summary>
	    /// Strings holding any of these characters go into CDATA so line endings and tabs survive
	    /// normalization on read.
	    /// </summary>
	    private static readonly char[] CharactersThatNeedCdata = {'\n', '\r', '\t' };

		/// <summary>
		/// Internal data context for serializing business objects.
		/// For performance and simplified logic we use a cache of serializer
		/// objects for performance.
		/// </summary>
		[XmlIgnore]
		private static Hashtable SerializerCache {
			get {
					// Hashtable and its lazy creation have no lock; concurrent first use can race,
					// and Add below throws if two threads insert the same type.
					return _serializerCache ?? (_serializerCache = new Hashtable());
					}
		}

		private static Hashtable _serializerCache;

		/// <summary>
		/// Data cache for child serializers where XmlInclude is used
		/// to augment the child types to serialize.
		/// </summary>
		[XmlIgnore]
		private static Dictionary<Type, Dictionary<Type, XmlSerializer>> ChildSerializerCache
		{
		    // Keyed first by the root type, then by the extra included type, so each pair gets its
		    // own XmlSerializer.
		    get { return _childSerializerCache ?? (_childSerializerCache = new Dictionary<Type, Dictionary<Type, XmlSerializer>>()); }
		}

		private static Dictionary<Type, Dictionary<Type, XmlSerializer>> _childSerializerCache;

		private XmlSerializerUtil()
		{
		}
		#endregion
		
		#region Xml Serialization
		/// <summary>
		/// Serializes a single Xml Object based on a type only
		/// This version simply picks a serializer from cache.
		/// </summary>
		/// <param name="type">The type to serialize based upon</param>
		public static XmlSerializer GetSerializer(Type type)
		{
			return GetSerializer(type, null);
		}

		/// <summary>
		/// Serializes a single Xml Object based on a type only
		/// This version simply picks a serializer from cache.
		/// </summary>
		/// <param name="type">The type to serialize</param>
		/// <param name="extraType">The type to serialize</param>
		public static XmlSerializer GetSerializer(Type type, Type extraType)
		{
			XmlSerializer xSer;

		    // Passing the root type as its own extra type is treated as no extra type, so the same
		    // plain serializer is reused.
		    if (null == extraType || Equals(type, extraType))
		    {
		        // *** Check cache first, return cached if found
                xSer = SerializerCache[type] as XmlSerializer;

                if (xSer == null)
                {
                    xSer = new XmlSerializer(type);
                    // XmlSerializer construction generates code and is costly, which is why each
                    // instance is cached for the life of the process.
                    SerializerCache.Add(type, xSer);
                }

                return xSer;
		    }


            // *** Check cache first, return cached if found
            Dictionary<Type, XmlSerializer> extraTypes;

		    if (ChildSerializerCache.ContainsKey(type))
		        extraTypes = ChildSerializerCache[type];
		    else
		    {
		        extraTypes = new Dictionary<Type, XmlSerializer>();
		        ChildSerializerCache[type] = extraTypes;
		    }

		    if (extraTypes.ContainsKey(extraType))
				xSer = extraTypes[extraType];
			else
			{
				// The extra type is passed as an included type, so a derived instance can be
				// written under its base type's serializer.
				xSer = new XmlSerializer(type, new[] { extraType });
				extraTypes[extraType] = xSer;
			}

			return xSer;
		}
		

		/// <summary>
		/// Serializes an object into an XML string
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static string SerializeObject(object obj)
		{
			if (obj == null)
				return null;

			// Simple values become bare text with no XML declaration or root element; only complex
			// types go through XmlSerializer.
			string result = SerializeSimpleObjectsToString(obj);
			if (result != null)
				return result;

            XmlSerializer xSer = GetSerializer(obj.GetType());

			var memoryWriter = new System.IO.StringWriter();
			xSer.Serialize(memoryWriter, obj);

			return memoryWriter.ToString();
		}


		/// <summary>
		/// Handles serializing of common simple types into a string.
		/// Returns null when the type is not a simple type.
		/// </summary>
		/// <param name="obj"></param>
		private static string SerializeSimpleObjectsToString(object obj)
		{
			if (obj == null)
				return null;

			// *** Determine the type and deserialize
			var type = obj.GetType();

			// Checked before the type switch so strings come back as-is without escaping.
			if ((obj as string) is string result)
				return result;
			
			// Integral types use Convert.ToString with the current culture; in the usual cultures
			// this gives plain digits, e.g. -42 becomes "-42".
			if (  typeof(sbyte).Equals(type) || typeof(byte).Equals(type) ||
				typeof(short).Equals(type) || typeof(ushort).Equals(type) ||
				typeof(int).Equals(type) || typeof(uint).Equals(type) ||
				typeof(long).Equals(type) || typeof(ulong).Equals(type) )
			    return Convert.ToString(obj);
			
			// A char is written as its numeric code, e.g. 'A' becomes "65", and the reader below
			// converts the number back.
			if (typeof(char).Equals(type))
				return XmlConvert.ToString((UInt16) (char) obj);
			
			// Lowercased so the text matches XML boolean form, "true" or "false".
			if (typeof(bool).Equals(type))
				return Convert.ToString(obj, DateTimeFormatInfo.InvariantInfo).ToLower();
			
			if (typeof(decimal).Equals(type))
				return ((decimal) obj).ToString(DecimalNumberFormatInfo);
			
			// "R" round-trip format keeps enough digits that parsing returns the exact same float
			// or double.
			if (typeof(float).Equals(type))
				return ((float) obj).ToString("R", DecimalNumberFormatInfo);
			
			if (typeof(double).Equals(type))
				return  ((double) obj).ToString("R", DecimalNumberFormatInfo);
			
			// The format keeps seven fractional digits and the offset, e.g. "2000-01-02
			// 03:04:05.0000000+01:00", and must match the ParseExact calls that read it back.
			if (typeof(DateTime).Equals(type))
				return  ((DateTime) obj).ToString(DateTimeSerializationFormat);

            // Enums are written by name, or as a comma list for combined flags, and are parsed
            // back by name.
            if (typeof(TimeSpan).Equals(type) || typeof(Guid).Equals(type) || type.IsEnum)
				return  obj.ToString();
			
			// Line breaks are inserted every 76 characters; Convert.FromBase64String ignores that
			// whitespace when reading.
			if (typeof(byte[]).Equals(type))
				return Convert.ToBase64String((byte[]) obj, System.Base64FormattingOptions.InsertLineBreaks);

			return null;
		}
		
		
		/// <summary>
		/// Serializes an object into an XML writer
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="o"></param>
		public static void SerializeObject(XmlWriter writer, object o)
		{
			SerializeObject(writer, o, null);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="obj"></param>
		/// <param name="baseType"></param>
		/// <returns></returns>
		public static void SerializeObject(XmlWriter writer, Object obj, Type baseType)
		{
			if (obj == null)
				return;

			var type = obj.GetType();
			bool noWrapper = false;
			// Only when the runtime type differs from the declared base type is a serializer built
			// that knows both types.
			if (baseType == null)
				baseType = type;
			else if (type != baseType)
				noWrapper = true;

			// *** Deal with common objects that use marshal by val semantics 
			if (typeof(string).Equals(type))
			{
				var sStr = (string) obj;
				if (sStr.Length == 0)
				{
					// An empty string is flagged with isEmpty and no content, so the reader can
					// tell it apart from null, which writes no element at all.
					writer.WriteAttributeString("isEmpty", "true");
					// Add the string in an XML CData, this way we avoid any issues with linefeeds and
					// CRLF characters that get converted the wrong way on deserilization
				}
				else if (sStr.IndexOfAny(CharactersThatNeedCdata) > -1)
					writer.WriteCData(sStr);
				else
					writer.WriteString((string)obj);

				return;
			}

			// ** Handle serialization of our simple types
			string s = SerializeSimpleObjectsToString(obj);
			// Simple values are written as text inside the wrapper element the caller already
			// opened.
			if (s != null)
			{
				writer.WriteString(s);
				return;
			}

			// ** Handle custom serializers
			if (obj is IXmlSerializable)
			{
				((IXmlSerializable)obj).WriteXml(writer);
				return;
			}

			// Must be a complex type use a full XmlSerializer

			var xSer = noWrapper ? GetSerializer(baseType,type) : GetSerializer(baseType);
			// The full serializer writes its own root element inside the caller's wrapper, and the
			// reader must step into that wrapper first.
			xSer.Serialize(writer,obj);
		}



		/// <summary>
		/// Allows serilization of common simple types into an XML fragment
		/// mostly custom for OO Web Service calls which create a result
		/// of type object. We cannot use Convert for this object as it
		/// doesn't handle Guid, TimeSpan and some of the other types reliably.
		/// 
		/// Warning 2010-03-02 - if this is changed or optimized
		/// you need to check that the usage in Rpc with TypeConverter
		/// is unaffected by this change.
		/// </summary>
		/// <param name="type">The type of object to serialize</param>
		/// <param name="data"></param>
		/// <returns></returns>
		public static object DeserializeObject(Type type, string data)
		{
			if (data == null)
				return null;
			if(type == null)
				throw new ArgumentNullException(nameof(type));

			// Nullable<T> is unwrapped because non-null data always carries the underlying value.
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				type = type.GetGenericArguments()[0];
			
			if (typeof(string).Equals(type))
				return data;
			
			if (typeof(sbyte).Equals(type))
				return Convert.ToSByte(data);
			
			if (typeof(byte).Equals(type))
				return Convert.ToByte(data);
			
			if (typeof(short).Equals(type))
				return Convert.ToInt16(data);
			
			if (typeof(ushort).Equals(type))
				return Convert.ToUInt16(data);
			
			if (typeof(int).Equals(type))
				return Convert.ToInt32(data);
			
			if (typeof(uint).Equals(type))
				return Convert.ToUInt32(data);
			
			if (typeof(long).Equals(type))
				return 	Convert.ToInt64(data);

			if (typeof(ulong).Equals(type))
				return Convert.ToUInt64(data);

			if (typeof(char).Equals(type))
				return (char) XmlConvert.ToUInt16(data);

			if (typeof(bool).Equals(type))
				return Convert.ToBoolean(data);

			if (typeof(decimal).Equals(type))
				return Convert.ToDecimal(data, DecimalNumberFormatInfo);

			if (typeof(float).Equals(type))
				return Convert.ToSingle(data, DecimalNumberFormatInfo);

			if (typeof(double).Equals(type))
				return Convert.ToDouble(data, DecimalNumberFormatInfo);

			// ParseExact with the shared format; any other date layout throws FormatException.
			if (typeof(DateTime) == type)
				return DateTime.ParseExact(data, DateTimeSerializationFormat, null);

			if (typeof(TimeSpan).Equals(type))
				return TimeSpan.Parse(data);

			if (typeof(Guid).Equals(type))
				return new Guid(data);

			if (type.IsEnum)
				return EnumUtil.Parse(type, data);

			if (typeof(byte[]).Equals(type))
				return Convert.FromBase64String(data);


			// Use the XmlSerializer to deserialize the packetPropertyName			
			XmlSerializer xser = GetSerializer(type);

			// Anything not handled above must be a complete XML document for the type's
			// serializer.
			var memoryReader = new System.IO.StringReader(data);
			return xser.Deserialize(memoryReader);
		}

		/// <summary>
		/// Deserializes an object of a given type from an incoming XmlReader.
		/// The reader provided is expected to have read a wrapper element
		/// so the deserializer can simply deserialize the inner content.
		/// 
		/// This interface is required when an object is to be deserialized
		/// by an XmlSerializer and manual deserialization is required.
		/// </summary>
		/// <param name="type"></param>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static object DeserializeObject(Type type, XmlReader reader)
		{
			return DeserializeObject(type, reader, true);
		}

        /// <summary>
		/// Handles serialization of child types within serialized objects where it simply requests
		/// a deserialization of a given type from the reader.
		/// 
		/// Warning: This method is very awkward because it is used for both simple and complex
		/// object deserialization. Make changes very carefully as it may inadvertently break
		/// the infrastructure of the entire framework!
		/// </summary>
		/// <param name="type"></param>
		/// <param name="reader"></param>
		/// <param name="expectWrapperElement"></param>
		/// <returns></returns>
		public static object DeserializeObject(Type type, XmlReader reader, bool expectWrapperElement)
        {
            if (type == null)
				throw new ArgumentNullException(nameof(type));

			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			try
			{
				bool isNullableType = false;
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					type = type.GetGenericArguments()[0];
					isNullableType = true;
				}

				if (typeof(string).Equals(type))
				{
					// An empty string element is an empty string when isEmpty is set and null
					// otherwise, matching the writer above.
					if (reader.IsEmptyElement)
					{
						string nullValue = reader.GetAttribute("isEmpty");
						reader.Read();
						reader.MoveToContent();
						return nullValue == null ? null : string.Empty;
					}

					// Newlines are normalized because the XML reader collapses CRLF, which is also
					// why such strings are written as CDATA.
					var str = StringUtil.FixNewLine(reader.ReadElementString());
					reader.MoveToContent();
					return str;
				}

				// An empty element for any other type means null, an empty array or an empty list;
				// a non-nullable value type cannot be null, so it throws.
				if (reader.IsEmptyElement)
				{
					if (!isNullableType && typeof(ValueType).IsAssignableFrom(type))
						throw new SerializationException("Error in Deserialization data. Can't assign null to a ValueType.(" +
							type.FullName + ")");

					object value = null;
					if (type.IsArray)
					{
						var elementType = type.GetElementType();
						if (elementType == null)
							throw new ApplicationException("Type " + type.FullName + " is marked as an Array but GetElementType() returns null.");

						value = Array.CreateInstance(elementType, 0);
					}
					else if (typeof(IList).IsAssignableFrom(type))
					 	value = Activator.CreateInstance(type);

					// Move past the element and return
					reader.Read();
					reader.MoveToContent();
				
					return value;
				}

				// ** Handle serialization of our simple types
				if (typeof(sbyte).Equals(type))
				{
					var val = Convert.ToSByte(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(byte).Equals(type))
				{
					var val = Convert.ToByte(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(short).Equals(type))
				{
					var val = Convert.ToInt16(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(ushort).Equals(type))
				{
					var val = Convert.ToUInt16(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(int).Equals(type))
				{
					var val = Convert.ToInt32(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(uint).Equals(type))
				{
					var val = Convert.ToUInt32(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(long).Equals(type))
				{
					var val = Convert.ToInt64(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(ulong).Equals(type))
				{
					var val = Convert.ToUInt64(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(char).Equals(type))
				{
					// Reads the numeric code written by SerializeSimpleObjectsToString, e.g. "65"
					// returns 'A'.
					var val = XmlConvert.ToUInt16(reader.ReadElementString());
					reader.MoveToContent();
					return (char) val;
				}

				if (typeof(bool).Equals(type))
				{
					var val = Convert.ToBoolean(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(decimal).Equals(type))
				{
					var val = Convert.ToDecimal(reader.ReadElementString(), DecimalNumberFormatInfo);
					reader.MoveToContent();
					return val;
				}

				if (typeof(float).Equals(type))
				{
					var val = Convert.ToSingle(reader.ReadElementString(), DecimalNumberFormatInfo);
					reader.MoveToContent();
					return val;
				}

				if (typeof(double).Equals(type))
				{
					var val = Convert.ToDouble(reader.ReadElementString(), DecimalNumberFormatInfo);
					reader.MoveToContent();
					return val;
				}

				if (typeof(DateTime).Equals(type))
				{
					var val = DateTime.ParseExact(reader.ReadElementString(), DateTimeSerializationFormat, null);
					reader.MoveToContent();
					return val;
				}

				if (typeof(TimeSpan).Equals(type))
				{
					var val = TimeSpan.Parse(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(Guid).Equals(type))
				{
					var val = new Guid(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (type.IsEnum)
				{
					var val = EnumUtil.Parse(type, reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				if (typeof(byte[]).Equals(type))
				{
					var val = Convert.FromBase64String(reader.ReadElementString());
					reader.MoveToContent();
					return val;
				}

				// ** Handle custom serializers
				if (typeof(IXmlSerializable).IsAssignableFrom(type))
				{
					// The type needs a public parameterless constructor, and ReadXml receives the
					// reader still on the wrapper element.
					IXmlSerializable result = Activator.CreateInstance(type) as IXmlSerializable;
					result.ReadXml(reader);
					reader.MoveToContent();
					return result;
				}

				#region Must be a complex type use a full XmlSerializer
				
				// Check if an xsi:type attribute is available because we need to look up the polymorphic type we're trying to deserialize to
				if (expectWrapperElement)
				{
					// xsi:type on the wrapper names a derived type; it is resolved against the
					// declared type so the serializer for that exact type is used.
					var xsiType = reader.GetAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
					if (!string.IsNullOrEmpty(xsiType))
					{
						type = FindTypeByXsiType(xsiType, type);
						if (type == null)
							throw new Exception($"Cannot deserialize xsi:type {xsiType}. No type with that name was found.");
					}

					// Steps into the wrapper so the serializer sees its own root element, and the
					// matching end element is read after it.
					reader.ReadStartElement();
				}

				var deserialized = GetSerializer(type).Deserialize(reader);
				if (expectWrapperElement)
					reader.ReadEndElement();
				reader.MoveToContent();
				return deserialized;
				#endregion
			}
			catch (Exception e)
			{
				// Every failure, including an unknown xsi:type, is wrapped with the target type
				// name, and the original stays as the inner exception.
				throw new SerializationException($"Error deserializing object of type {(type == null ? "<null>" : type.FullName)}", e);
			}
		}

		private static Type FindTypeByXsiType(string xsiType, Type baseType)
		{
			if (xsiType == null)
				throw new ArgumentNullException("xsiType");

			// The base type is part of the key because the same short xsi name can resolve to
			// different types under different bases.
			var dictionaryKey = xsiType + (baseType != null ? "+" + baseType.FullName : "");

			// Lock-free read before the lock; Dictionary is not safe for reads during a concurrent
			// write, so this fast path relies on writes being rare.
			if (XsiTypeDictionary.ContainsKey(dictionaryKey))
				return XsiTypeDictionary[dictionaryKey];

			lock (XsiTypeDictionary)
			{
				if (XsiTypeDictionary.ContainsKey(dictionaryKey))
					return XsiTypeDictionary[dictionaryKey];

				// An assembly-qualified name resolves directly; otherwise a reflection search
				// limited to the base type is used.
				var type = Type.GetType(xsiType, false);
				if (type != null && baseType != null && !baseType.IsAssignableFrom(type))
					type = null;
				if (type == null)
				{
					var types = ReflectionUtil.LookupType(xsiType, baseType);
					if (types != null)
					{
						// An ambiguous name fails instead of picking one of the matches.
						if (types.Count > 1)
							throw new Exception("Cannot find type by xsiType. Multiple types matches the xsiType " + xsiType);

						type = types[0];
					}
				}

				// Null results are cached too, so a name that cannot be found is not searched for
				// again.
				XsiTypeDictionary.Add(dictionaryKey, type);
				return type;
			}
		}

		private static readonly Dictionary<string, Type> XsiTypeDictionary = new Dictionary<string, Type>();

		/// <summary>
		/// Finds the next available element at the current element level. Should only be used in rare circumstances
		/// where we don't know if the reader->XmlSerializer is done reading elements/attributes and we need to find
		/// the next position.
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		public static bool ReadToNextElement(XmlReader reader)
		{
			if (reader == null)
				return false;

			// Already on an end element means the current level has nothing more, and the reader
			// is left in place.
			if (reader.NodeType == XmlNodeType.EndElement)
				return false;

			bool state;
			do
			{
				state = reader.Read();
			} 
			while (state && reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement);

			return state;
		}

		/// <summary>
		/// Retrieves an item from the XmlReader with the semantics of an ObjectReferenceCache
		/// meaning <Folder ref="1" /> get retrieved from a reference cache.
		/// </summary>
		/// <param name="Reader"></param>
		/// <param name="type"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static object RetrieveItem(XmlReader reader, Type type, string name)
		{
			// A different element name returns null without moving the reader, so callers can try
			// the next member.
			if (name != null && !name.Equals(reader.Name))
				return null;

			object item = GetItemReference(reader);
			if (item != null)
				return item;

			return DeserializeObject(type, reader);
		}

		/// <summary>
		/// Retrieves an item from the XmlReader with the semantics of an ObjectReferenceCache
		/// meaning <Folder ref="1" /> get retrieved from a reference cache.
		/// </summary>
		/// <param name="Reader"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static object RetrieveItem(XmlReader reader, IXmlSerializerMemberInfo member)
		{
			return RetrieveItem(reader, member.Type, member.Name);
		}
		
		/// <summary>
		/// Writes out an XmlElement wrapper into the item
		/// </summary>
		/// <param name="Writer"></param>
		/// <param name="o"></param>
		/// <param name="name"></param>
		public static void WriteItem(XmlWriter writer, object o, string name)
		{
			if (o == null)
				return;

			WriteItem(writer, o, name, o.GetType());
		}

		/// <summary>
		/// Writes out an XmlElement wrapper into the item
		/// </summary>
		/// <param name="Writer"></param>
		/// <param name="o"></param>
		/// <param name="name"></param>
		public static void WriteItem(XmlWriter writer, object o, IXmlSerializerMemberInfo member)
		{
			if (o == null)
				return;

			WriteItem(writer, o, member.Name, o.GetType());
		}

		/// <summary>
		/// Writes out an XmlElement wrapper into the item
		/// </summary>
		/// <param name="Writer"></param>
		/// <param name="o"></param>
		/// <param name="name"></param>
		public static void WriteItem(XmlWriter writer, object o, string name, Type baseType)
		{
			WriteItem(writer, o, name, baseType, null); 
		}		

		/// <summary>
		/// Writes out an XmlElement wrapper into the item
		/// </summary>
		/// <param name="Writer"></param>
		/// <param name="o"></param>
		/// <param name="name"></param>
		public static void WriteItem(XmlWriter writer, object o, string name, Dictionary<string, string> attributes)
		{
			if (o == null)
				return;

			WriteItem(writer, o, name, o.GetType(), attributes);
		}

		/// <summary>
		/// Writes out an XmlElement wrapper into the item
		/// </summary>
		/// <param name="Writer"></param>
		/// <param name="o"></param>
		/// <param name="name"></param>
		public static void WriteItem(XmlWriter writer, object o, string name, Type baseType, Dictionary<string, string> attributes)
		{
			if (o == null)
				return;
			
			// The wrapper element is always written by this method, and SerializeObject only fills
			// its content.
			writer.WriteStartElement(name);

			if (attributes != null)
			{
				foreach (string elementName in attributes.Keys)
				{
					string elementValue = attributes[elementName];
					writer.WriteAttributeString(elementName, elementValue);
				}
			}

			SerializeObject(writer, o, baseType);
			writer.WriteEndElement();
		}


		/// <summary>
		/// Writes an attribute into Xml. The members value is serialized and
		/// written using either the base serializer or XML types.
		/// </summary>
		/// <param name="Writer"></param>
		/// <param name="value"></param>
		/// <param name="name"></param>
		public static void WriteAttribute(XmlWriter writer, object value, string name)
		{
			if (name == null)
				throw new ArgumentNullException(nameof(name));
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));
			if (value == null)
				return;

			// Complex values would call XmlSerializer inside an attribute and fail, so this is
			// meant for the simple types only.
			writer.WriteStartAttribute(name);
			if (value is string str)
				writer.WriteString(str);
			else
				SerializeObject(writer, value);
			writer.WriteEndAttribute();
		}


		public static T ReadAttribute<T>(XmlReader reader, string name)
		{
			if (reader == null)
				throw new ArgumentNullException(nameof(reader));

			if (!reader.MoveToAttribute(name))
			{
				throw new XmlException("No attribute with the supplied name was found " + name);
			}
			
			// Attribute text is parsed with the string overload, which uses the same formats as
			// the element readers.
			return (T)DeserializeObject(typeof(T), reader.ReadContentAsString());
		}
		
		/// <summary>
		/// Serialized an object to an XML string using XmlSerializar
		/// and a Unicode encoder.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static string SerializeToXml(object obj)
		{
			return SerializeToXml(obj, null, null);
		}

		/// <summary>
		/// Serialized an object to an XML string using XmlSerializar
		/// and a Unicode encoder.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static string SerializeToXml(object obj, XmlSerializer xser)
		{
			return SerializeToXml(obj, xser, null);
		}

		/// <summary>
		/// Serialized an object to an XML string using XmlSerializar
		/// and the given encoder, Unicode when none is given.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static string SerializeToXml(object obj, XmlSerializer xser, Encoding encoding)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));

			if (xser == null)
				xser = new XmlSerializer(obj.GetType());

			// UTF-16 little-endian without a byte order mark, so the decoded string does not start
			// with a BOM character.
			if (encoding == null)
				encoding = new UnicodeEncoding(false, false);

			MemoryStream ms = new MemoryStream();
			// Disposing the writer flushes it before the buffer is read; reading ms inside the
			// using could return truncated XML.
			using (XmlTextWriter writer = new XmlTextWriter(ms, encoding))
			{
				writer.Formatting = Formatting.Indented;
				xser.Serialize(writer, obj);
			}

			// The XML declaration names the encoding that was used, while the returned string
			// itself is UTF-16 in memory.
			return encoding.GetString(ms.ToArray());
		}



		/// <summary>
		/// Serialized an object to an XML string using XmlSerializar
		/// and the given encoder.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public static string SerializeToXml(object obj, Encoding encoding)
		{
			return SerializeToXml(obj, null, encoding);
		}


		/// <summary>
		/// Serializes an object from XML into an object instance. Object must have
		/// public properties
		/// </summary>
		/// <param name="xml">The Xml to deserialize from</param>
		/// <returns></returns>
		public static T DeserializeFromXml<T>(string xml) where T : class
		{
			return DeserializeFromXml<T>(xml, null);
		}


		/// <summary>
		/// Serializes an object from XML into an object instance.
		/// </summary>
		/// <param name="xml">The Xml to deserialize from</param>
		/// <returns></returns>
		public static T DeserializeFromXml<T>(string xml, XmlSerializer xser) where T : class
		{
			if (xser == null)
				xser = new XmlSerializer(typeof(T));

			using (TextReader sr = new StringReader(xml))
			{
				return xser.Deserialize(sr) as T;
			}
		}

		
		/// <summary>
		/// Serializes an object as XML and creates a file from it. UTF8 encoding
		/// is used to serialize the XML document.
		/// </summary>
		/// <param name="obj">Object to serialize</param>
		/// <param name="path">File to write to</param>
		public static void SerializeToXmlFile(object obj, string path)
		{
			SerializeToXmlFile(obj, path, null);
		}

		/// <summary>
		/// Serializes an object as XML and creates a file from it. UTF8 encoding
		/// is used to serialize the XML document.
		/// </summary>
		/// <param name="obj">Object to serialize</param>
		/// <param name="path">File to write to</param>
		/// <param name="encoding">Encoding of XML file 
		/// Suggested: UTF-8, Unicode, ASCII
		/// </param>
		public static void SerializeToXmlFile(object obj, string path, Encoding encoding)
		{
			// UTF-8 without a BOM by default; the file bytes match the encoding named in the XML
			// declaration.
			if (encoding == null)
				encoding = new UTF8Encoding(false);

			string xml = SerializeToXml(obj, encoding);
			// FileMode.Create truncates an existing file, so a failed serialize before this line
			// leaves the old file untouched.
			using (StreamWriter writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write), encoding))
			{
				writer.Write(xml);
			}
		}


		/// <summary>
		/// Deserializes an object from an XML file.
		/// </summary>
		/// <param name="path">File to read from</param>
		public static T DeserializeFromXmlFile<T>(string path)  where T : class
		{
			// StreamReader detects a BOM and otherwise assumes UTF-8, which matches the default
			// writer above.
			using (StreamReader reader = new StreamReader(path))
			{
				return DeserializeFromXml<T>(reader.ReadToEnd());
			}
		}


		/// <summary>
		/// Writes type information into an Xml stream.
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="writer"></param>
		public static void WriteTypeInfo(object obj, XmlWriter writer)
		{
			if (obj == null)
				throw new ArgumentNullException(nameof(obj));
			if (writer == null)
				throw new ArgumentNullException(nameof(writer));

			writer.WriteAttributeString("type", obj.GetType().AssemblyQualifiedName);
		}

		/// <summary>
		/// Reads type information from an Xml stream. The stream is expected to have
		/// an active element at the TypeInfo element.
		/// </summary>
		/// <param name="Reader"></param>
		/// <returns></returns>
		public static Type ReadTypeInfo(XmlReader reader)
		{
			if (!reader.MoveToAttribute("type"))
				throw new SerializationException("Cannot find attribute type for TypeInfo");

			// throwOnError is true, so a type that cannot be loaded throws instead of returning
			// null.
			return Type.GetType(reader.Value, true);
		}

		/// <summary>
		/// Quick wrapper around serialize and deserialize to create quick Clone implementation
		/// </summary>
		/// <param name="obj"></param>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		public static T Clone<T>(T obj) where T: class
		{
			// Only public read/write members survive the round trip, and obj must not be null or
			// SerializeToXml throws.
			var xml = SerializeToXml(obj);

			return DeserializeFromXml<T>(xml);
		}
		#endregion
	}

	[Serializable]
	public class XmlTextWriterReferenceObjectComparer : IReferenceObjectComparer
	{
		/// <summary>
		/// Compares if two objects are XmlTextWriters and have the same base stream.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="b"></param>
		/// <returns></returns>
		public bool AreSameReferenceObject(object a, object b)
		{
			var xwa = a as XmlTextWriter;
			var xwb = b as XmlTextWriter;

			// Two writers count as the same run only when they share the same base stream.
			if ( xwa != null && xwb != null && xwa.BaseStream == xwb.BaseStream )
			{
				return true;
			}

			return false;
		}
	}
	#endregion
}
