/*
 * Keeps per-request parameters in an object that is filled from JSON or from the query string and
 * tracks whether it has changed. Each scalar setter ignores a write of the current value and
 * otherwise raises IsDirty. The three id lists are UniqueModifiedList instances, and their own
 * IsModified flags feed IsDirty instead. UpdateFromQueryStringParameters maps query keys onto the
 * properties; a uilang key first resets most other values, and the keys after it are then applied.
 * Initialize applies UiLang and PageLang to the current thread's UI and formatting cultures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Logging;
using Valnomex.CookieStorage;
using Microsoft.Owin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuasaRo.Common.Lib.Collections.Generic;

namespace QuasaRo.UI.Mvc.Core
{
    /// <summary>
    /// The path regex matches only an empty path, "/", "/library", "/library/", "/library/index"
    /// and "/library/index/".
    /// </summary>
    [CookieStorage("CLP", UpdateFromQueryPathRegex = "^(?:/(?:library(?:/(?:index(?:/)?)?)?)?)?$")]
    public class CommandLineParameters : ICookieStorageItem, IInitializable
    {
        /// <summary>
        /// The current request's parameters (kept in the "CLP" cookie).
        /// </summary>
        public static CommandLineParameters Current => CookieStorage<CommandLineParameters>.Current;

        /// <summary>
        /// Query-string keys read by UpdateFromQueryStringParameters. They differ from the short
        /// JsonProperty names used in serialized data, and UploadContentId and UploadedMediaBatch
        /// have no query key at all.
        /// </summary>
        private const string SiteIdentifierName = "SiteIdentifier";
        private const string FormatIdName = "FormatId";
        private const string AdditionalMetadataIdsName = "AdditionalMetadataIds";
        private const string InsertMultipleName = "InsertMultiple";
        private const string MediaUrlBaseName = "MediaUrlBase";
        private const string LightBoxItemName = "LightboxItems";
        private const string UiLangName = "uilang";
        private const string PageLangName = "pagelang";
        private const string PublishDetailsName = "publishdetails";
        private const string InsertModeName = "insertMode";

        private static readonly ILog Log = LogManager.GetLogger(typeof(CommandLineParameters));

        private string _siteIdentifier;
        private string _mediaUrlBase;
        private IList<int> _formatId;
        private UniqueModifiedList<int> _additionalMetadataIds;
        private bool? _insertMultiple;
        
        private string _uiLang;
        private string _pageLang;
        private string _uploadContentId;

        private UniqueModifiedList<int> _lightBoxItems;
        private UniqueModifiedList<int> _uploadedMediaBatch;
        /// <summary>
        /// Holds only scalar changes; the IsDirty getter also ORs in each list's IsModified flag.
        /// </summary>
        private bool _isDirty;

        private PublishDetailsData _publishDetails;
        private InsertMode _insertMode;

        [JsonProperty("si")]
        public string SiteIdentifier
        {
            get { return _siteIdentifier; }
            set
            {
                // This is an ordinal string comparison. Assigning the current value, including
                // null over null, leaves the dirty flag untouched. The other scalar setters below
                // follow the same pattern.
                if (_siteIdentifier == value)
                {
                    return;
                }
                _siteIdentifier = value;
                IsDirty = true;
            }
        }

        [JsonProperty("mub")]
        public string MediaUrlBase
        {
            get { return _mediaUrlBase; }
            set
            {
                if (_mediaUrlBase == value)
                {
                    return;
                }
                _mediaUrlBase = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Write-only JSON hook for the older "fi" field. It fills FormatId only while FormatId is
        /// unset. A later "fis" write replaces it, so whichever order the two keys arrive in, a
        /// "fis" list wins.
        /// </summary>
        [JsonProperty("fi")]
        public object LegacyFormatId
        {
            set
            {
                if (FormatId != null)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                try
                {
                    // Json.NET reads a bare JSON integer into an object property as a long, so 7
                    // becomes the one-item list [7].
                    if (value is long)
                    {
                        var first = (long)value;
                        FormatId = new List<int> { (int)first };
                        return;
                    }
                    // A JSON array arrives as a JArray, and each token is converted to int. A
                    // token that cannot be converted throws into the catch below. Any other value
                    // type is ignored.
                    var jArray = value as JArray;
                    if (jArray != null)
                    {
                        FormatId = jArray.Select(i => i.Value<int>()).ToList();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // A parse failure is logged as a warning and leaves FormatId unset;
                    // deserialization does not fail.
                    Log.Warn(string.Format("Failed to parse legacy format id value {0} of type {1}", value, value.GetType().FullName), ex);
                }
            }
        }

        [JsonProperty("fis")]
        public IList<int> FormatId
        {
            get { return _formatId; }
            set
            {
                // Null replacing null is not a change.
                if (_formatId == null && value == null)
                {
                    return;
                }
                if (_formatId != null && value != null)
                {
                    if (_formatId.Count == value.Count)
                    {
                        if (!_formatId.Except(value).Any() || !value.Except(_formatId).Any())
                        {
                            return;
                        }
                    }
                }
                // The caller's list reference is stored as given. Later edits to that list
                // therefore do not pass through this setter or raise IsDirty.
                _formatId = value;
                IsDirty = true;
            }
        }

        [JsonProperty("am")]
        public IList<int> AdditionalMetadataIds
        {
            // Created on first read so callers can add to it directly. In-place edits show up
            // through the list's IsModified flag, which IsDirty reads.
            get { return _additionalMetadataIds ?? (_additionalMetadataIds = new UniqueModifiedList<int>(true)); }
            set
            {
                // Keeps the same list instance and refills it, so a null value just empties it.
                // The setter never touches _isDirty; any change appears only through the list's
                // own IsModified flag.
                if (_additionalMetadataIds != null)
                {
                    _additionalMetadataIds.Clear();
                }
                else
                {
                    _additionalMetadataIds = new UniqueModifiedList<int>(true);
                }
                if (value != null)
                {
                    _additionalMetadataIds.AddRange(value);
                }
            }
        }

        [JsonProperty("im")]
        public bool? InsertMultiple
        {
            get { return _insertMultiple; }
            set
            {
                if (_insertMultiple == value)
                {
                    return;
                }
                _insertMultiple = value;
                IsDirty = true;
            }
        }

        [JsonProperty("ul")]
        public string UiLang
        {
            get { return _uiLang; }
            set
            {
                if (_uiLang == value)
                {
                    return;
                }
                _uiLang = value;
                IsDirty = true;
                
            }
        }

        [JsonProperty("pl")]
        public string PageLang
        {
            get { return _pageLang; }
            set
            {
                if (_pageLang == value)
                {
                    return;
                }
                _pageLang = value;
                IsDirty = true;
            }
        }
        
        [JsonProperty("uci")]
        public string UploadContentId
        {
            get { return _uploadContentId; }
            set
            {
                if (_uploadContentId == value)
                {
                    return;
                }
                _uploadContentId = value;
                IsDirty = true;
            }
        }

        [JsonProperty("li")]
        public IList<int> LightboxItems
        {
            // Uses the same lazy creation and refill-in-place handling as AdditionalMetadataIds.
            get { return _lightBoxItems ?? (_lightBoxItems = new UniqueModifiedList<int>(true)); }
            set
            {
                if (_lightBoxItems != null)
                {
                    _lightBoxItems.Clear();
                }
                else
                {
                    _lightBoxItems = new UniqueModifiedList<int>(true);
                }
                if (value != null)
                {
                    _lightBoxItems.AddRange(value);
                }
            }
        }

        [JsonProperty("umb")]
        public IList<int> UploadedMediaBatch
        {
            get { return _uploadedMediaBatch ?? (_uploadedMediaBatch= new UniqueModifiedList<int>(true)); }
            set
            {
                if (_uploadedMediaBatch != null)
                {
                    _uploadedMediaBatch.Clear();
                }
                else
                {
                    _uploadedMediaBatch = new UniqueModifiedList<int>(true);
                }
                if (value != null)
                {
                    _uploadedMediaBatch.AddRange(value);
                }
            }
        }

        /// <summary>
        /// Also true when the lightbox, upload batch or additional metadata list was changed in
        /// place. Setting false clears those list flags as well.
        /// </summary>
        [JsonIgnore]
        public bool IsDirty
        {
            get
            {
                return _isDirty || (_lightBoxItems != null && _lightBoxItems.IsModified) || (_uploadedMediaBatch != null && (_uploadedMediaBatch.IsModified)) || (_additionalMetadataIds != null && _additionalMetadataIds.IsModified);
            }
            set
            {
                // Clearing also resets the IsModified flag of every list that exists, so IsDirty
                // reads false afterwards. Setting true raises only _isDirty and leaves the list
                // flags as they are.
                if (!value)
                {
                    if (_lightBoxItems != null)
                    {
                        _lightBoxItems.IsModified = false;
                    }
                    if (_uploadedMediaBatch != null)
                    {
                        _uploadedMediaBatch.IsModified = false;
                    }
                    if (_additionalMetadataIds != null)
                    {
                        _additionalMetadataIds.IsModified = false;
                    }
                }
                _isDirty = value;
            }
        }

        [JsonProperty("pd")]
        public PublishDetailsData PublishDetails
        {
            get { return _publishDetails; }
            set
            {
                // Static object.Equals: two nulls or the same reference count as equal, one null
                // does not, and otherwise PublishDetailsData's Equals decides.
                if (Equals(_publishDetails, value))
                {
                    return;
                }
                _publishDetails = value;
                IsDirty = true;
            }
        }

        [JsonProperty("imo")]
        public InsertMode InsertMode
        {
            get { return _insertMode; }
            set
            {
                if (_insertMode == value)
                {
                    return;
                }
                _insertMode = value;
                IsDirty = true;
            }
        }

        public void UpdateFromQueryStringParameters(IReadableStringCollection query)
        {
            string value;
            // A uilang key resets page language, URL base, formats, insert options, publish
            // details and metadata ids. The checks that follow then reapply whatever the same
            // query supplies. SiteIdentifier, UploadContentId, LightboxItems and
            // UploadedMediaBatch keep their values. Example: ?uilang=en&FormatId=3,4 ends with
            // UiLang "en", PageLang null and FormatId [3,4].
            if (query.TryGetValue(UiLangName, out value))
            {
                // An empty or whitespace uilang arrives as null, so it clears UiLang but still
                // triggers the reset.
                UiLang = value;
                PageLang = null;
                MediaUrlBase = null;
                FormatId = null;
                InsertMultiple = null;
                PublishDetails = null;
                AdditionalMetadataIds = null;
                InsertMode = InsertMode.DirectInsert;
            }
            if (query.TryGetValue(PageLangName, out value))
            {
                PageLang = value;
            }
            if (query.TryGetValue(MediaUrlBaseName, out value))
            {
                MediaUrlBase = value;
            }
            if (query.TryGetValue(SiteIdentifierName, out value))
            {
                SiteIdentifier = value;
            }
            IList<int> formatIdList;
            // An empty or wholly non-numeric FormatId yields a null list, which clears FormatId.
            if (query.TryGetValue(FormatIdName, out formatIdList))
            {
                FormatId = formatIdList;
            }
            IList<int> additionalMetadataIdsList;
            if (query.TryGetValue(AdditionalMetadataIdsName, out additionalMetadataIdsList))
            {
                AdditionalMetadataIds = additionalMetadataIdsList;
            }
            InsertMode insertMode;
            // The helper's Enum.Parse throws for a name that is not an InsertMode member. That
            // exception leaves this method, and the keys after this one are not applied.
            if (query.TryGetValue(InsertModeName, out insertMode))
            {
                InsertMode = insertMode;
            }
            bool? insertMultiple;
            if (query.TryGetValue(InsertMultipleName, out insertMultiple))
            {
                InsertMultiple = insertMultiple;
            }
            IList<int> lightBoxItemList;
            if (query.TryGetValue(LightBoxItemName, out lightBoxItemList))
            {
                LightboxItems = lightBoxItemList;
            }
            // Gathers the properties of IUserPublishDetailsData and of every interface it
            // inherits, then looks up each one as the key publishdetails.<PropertyName>.
            var pt = typeof(IUserPublishDetailsData);
            var publishDataPropertyInfos = new[] { pt }.Concat(pt.GetInterfaces()).SelectMany(t => t.GetProperties());
            foreach(var publishDataPropertyInfo in publishDataPropertyInfos)
            {
                string parameterValue;
                if (query.TryGetValue(PublishDetailsName + '.' + publishDataPropertyInfo.Name, out parameterValue))
                {
                    // Writes the field directly rather than going through the PublishDetails
                    // setter. A new PublishDetailsData is created only when at least one matching
                    // key is present; after a uilang reset it therefore starts empty.
                    if (_publishDetails == null)
                    {
                        _publishDetails = new PublishDetailsData();
                    }
                    // The property is found by name on the concrete type, and names it lacks are
                    // skipped by the null-conditional call. The raw query string is passed as the
                    // value.
                    _publishDetails.GetType().GetProperty(publishDataPropertyInfo.Name)?.SetValue(_publishDetails, parameterValue, null);
                }
            }
        }

        public void Initialize()
        {
            // UiLang sets CurrentUICulture, used for resource lookup; PageLang sets
            // CurrentCulture, used for formatting. Both apply to the calling thread only.
            if (!string.IsNullOrEmpty(UiLang))
            {
                try
                {
                    var culture = CultureInfoHelper.ParseCulture(UiLang);
                    // A null parse result is turned into an exception so that the catch logs it.
                    // On any failure the thread's culture stays as it was.
                    Thread.CurrentThread.CurrentUICulture = culture ?? throw new QuasaRoException("Failed to parse culture");
                }
                catch(Exception ex)
                {
                    Log.Error("Failed to set CurrentCulture based on UiLang '" + UiLang + "'", ex);
                }
            }

            if (!string.IsNullOrEmpty(PageLang))
            {
                try
                {
                    var culture = CultureInfoHelper.ParseCulture(PageLang);
                    Thread.CurrentThread.CurrentCulture = culture ?? throw new QuasaRoException("Failed to parse culture");
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to set CurrentCulture based on PageLang '" + PageLang + "'", ex);
                }
            }
            
        }
    }
}
