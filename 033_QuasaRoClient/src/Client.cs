/*
 * Client reaches remote services through one channel factory and turns typed requests into calls
 * on those services. Query<T> picks an expression parser by type and wraps it in an IVQueryable.
 * Store<T> sends an item to the service that matches its type. Get and Post go straight through
 * the factory's REST channel, always with the configured API version. Find merges the caller's
 * populate options into the descriptor's cached populate query and, for media item references,
 * builds a deduplicated format list plus an index table. The descriptor uses that table to
 * populate results. The two exception types carry client-side failures and server error payloads,
 * the latter built from a nested HttpError chain.
 */
namespace QuasaRo.Client
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using MediaItemQuery = QuasaRo.Common.Data.Query.MediaItemQuery;
    using QuasaRo.Client.Authentication;
    using QuasaRo.Client.Configuration;
    using QuasaRo.Client.Descriptors;
    using QuasaRo.Client.Descriptors.Effects;
    using QuasaRo.Client.Query;
    using QuasaRo.Client.Query.Parser;
    using QuasaRo.Client.Rest;
    using QuasaRo.Common.Data.Caching;
    using QuasaRo.Common.Lib.Collections;
    using QuasaRo.Common.Services;
    using NameValueCollection = System.Collections.Specialized.NameValueCollection;

    /// <summary>
    /// Timeout and Cookies hold no state of their own; reads and writes go to ClientChannelFactory,
    /// so they affect every channel it creates after the change.
    /// </summary>
    public class Client : IClient
    {
        /// <summary>
        /// Handed to the media item parsers that Query&lt;T&gt; builds; the client itself never
        /// reads it.
        /// </summary>
        private readonly IObjectCache _objectCache;
        private readonly QuasaRoClientOptions _options;

        public int? Timeout
        {
            get => ClientChannelFactory.Timeout;
            set => ClientChannelFactory.Timeout = value;
        }

        public IDictionary<string, string> Cookies
        {
            get => ClientChannelFactory.Cookies;
            set => ClientChannelFactory.Cookies = value;
        }
        /// <summary>
        /// Used by Find as the default publish identifier for every populate query, unless the
        /// query passes a non-empty PublishInfo of its own.
        /// </summary>
        public string PublishIdentifier { get; set; }

        /// <summary>
        /// Each read asks the factory for a new channel rather than reusing one.
        /// </summary>
        internal IMediaService MediaService
        {
            get { return this.CreateChannel<IMediaService>(); }
        }


        public IClientChannelFactory ClientChannelFactory { get; }

        /// <summary>
        /// A null options or objectCache throws ArgumentNullException. When no factory is given, an
        /// HttpRestClientChannelFactory is built from the same options with a null auth token util.
        /// </summary>
        public Client(QuasaRoClientOptions options, IObjectCache objectCache, IClientChannelFactory clientChannelFactory = null)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _objectCache = objectCache ?? throw new ArgumentNullException(nameof(objectCache));

            clientChannelFactory ??= new HttpRestClientChannelFactory(options, (IAuthTokenUtil)null);

            ClientChannelFactory = clientChannelFactory;
        }

        /// <summary>
        /// Converts the configuration section to options and supplies a fresh in-memory object
        /// cache, so cached objects are not shared with other clients built this way.
        /// </summary>
        public Client(ClientConfigurationSection configuration)
            : this(configuration.ToOptions(), new MemoryObjectCache(new Microsoft.Extensions.Caching.Memory.MemoryCache(new Microsoft.Extensions.Caching.Memory.MemoryCacheOptions())))
        {
        }

        public virtual T CreateChannel<T>()
        {
            return ClientChannelFactory.CreateChannel<T>();
        }

        /// <summary>
        /// Fetches media items of the given type through MediaService and lets the type's
        /// descriptor map them onto typed objects. When mediaItemReferences is given, the result is
        /// fetched for exactly those ids, with per-reference effects applied to transformable
        /// formats.
        /// </summary>
        internal virtual IList Find(Type type, MediaItemQuery query, IList<MediaItemReference> mediaItemReferences = null)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            var descriptor = MediaItemTypeDescriptorFactory.GetDescriptor(this, type, false);

            // The cached populate query is the base that the caller's options are merged into. Its
            // PublishInfo is set first, so PublishIdentifier applies unless the query overrides it
            // below.
            var populate = descriptor.CachedPopulateQuery;
            populate.PublishInfo = new PublishInfo(PublishIdentifier, null);

            int[,] mediaFormatMappings = null;

            // A null query gets an empty one, so only the descriptor's defaults and
            // PublishIdentifier apply.
            if (query == null)
            {
                query = new MediaItemQuery();
            }
            else
            {
                if (query.Populate.PublishInfo != PublishInfo.Empty)
                {
                    populate.PublishInfo = query.Populate.PublishInfo;
                }

                // Boolean options are only ever switched on here. A flag the caller leaves false
                // cannot clear one that the cached populate query already sets.
                if (query.Populate.Categories)
                {
                    populate.Categories = true;
                }

                if (query.Populate.Agreements)
                {
                    populate.Agreements = true;
                }

                if (query.Populate.PublishInformation)
                {
                    populate.PublishInformation = true;
                }

                if (query.Populate.PublishDetails)
                {
                    populate.PublishDetails = true;
                }

                if (query.Populate.DisableHtml)
                {
                    populate.DisableHtml = true;
                }

                if (query.Populate.CanBeDownloaded)
                {
                    populate.CanBeDownloaded = true;
                }

                if (query.Populate.Shared)
                {
                    populate.Shared = true;
                }

                if (query.Populate.Access)
                {
                    populate.Access = true;
                }

                if (query.Populate.DuplicateVersionId)
                {
                    populate.DuplicateVersionId = true;
                }

                // The language is replaced only by a non-empty value. Metadata and media formats
                // below are appended to the cached lists, never replacing them.
                if (!string.IsNullOrEmpty(query.Populate.Language))
                {
                    populate.Language = query.Populate.Language;
                }

                if (query.Populate.Metadata.Any())
                {
                    populate.Metadata.AddRange(query.Populate.Metadata);
                }

                if (query.Populate.MediaFormats.Any())
                {
                    populate.MediaFormats.AddRange(query.Populate.MediaFormats);
                }
            }

            // Rows of mediaFormatMappings are references and columns are the descriptor's format
            // mappings. Each cell is an index into the new, deduplicated formats list.
            // originalFormats must have at least as many entries as
            // descriptor.MediaFormatMappings, because it is read at the same index j.
            if (mediaItemReferences != null && mediaItemReferences.Count > 0)
            {
                var originalFormats = populate.MediaFormats;
                var formats = new List<MediaFormatBase>();
                mediaFormatMappings = new int[mediaItemReferences.Count, descriptor.MediaFormatMappings.Count];
                for (var i = 0; i < mediaItemReferences.Count; i++)
                {
                    var reference = mediaItemReferences[i];
                    for (var j = 0; j < descriptor.MediaFormatMappings.Count; j++)
                    {
                        var mediaFormatMapping = descriptor.MediaFormatMappings[j];
                        var format = originalFormats[j];
                        // The mapping's format is cloned, so the effects inserted below never
                        // change the shared mapping. A non-transformable format cannot take
                        // effects, so the original format at index j is used as is.
                        if (!(mediaFormatMapping.Format.Clone() is TransformableFormat editorialFormat))
                        {
                            // IndexOf uses the formats' equality, so equal formats share one slot
                            // across references.
                            var formatIndex = formats.IndexOf(format);
                            if (formatIndex < 0)
                            {
                                formatIndex = formats.Count;
                                formats.Add(format);
                            }
                            mediaFormatMappings[i, j] = formatIndex;
                            continue;
                        }
                        var prependedEffects = new List<Common.Data.Effects.Effect>();

                        // A reference's effects are used only when it has some and the mapping's
                        // IgnoredEffects flags do not exclude that kind.
                        if (reference.EditorialEffects != null && 
                            reference.EditorialEffects.Count > 0 && 
                            (mediaFormatMapping.IgnoredEffects & EffectTypes.EditorialEffects) == 0)
                        {
                            prependedEffects.AddRange(reference.EditorialEffects);
                        }

                        if (reference.SettingsEffects != null &&
                            reference.SettingsEffects.Count > 0 &&
                            (mediaFormatMapping.IgnoredEffects & EffectTypes.SettingsEffects) == 0)
                        {
                            prependedEffects.AddRange(reference.SettingsEffects);
                        }


                        // Editorial effects come first, then settings effects, then the format's
                        // own effects, since both lists go in at position 0. With nothing to
                        // prepend, the original format at index j is kept instead of the clone.
                        if (prependedEffects.Count > 0)
                        {
                            editorialFormat.Effects.InsertRange(0, prependedEffects);
                            format = editorialFormat;
                        }

                        // Example with two references and two mappings, neither carrying effects:
                        // formats ends with two entries and the table is [[0,1],[0,1]]. If
                        // reference 1 has editorial effects and mapping 0 is transformable and
                        // does not ignore them, that clone is added as index 2 and row 1 becomes
                        // [2,1].
                        var foundFormatIndex = formats.IndexOf(format);
                        if (foundFormatIndex < 0)
                        {
                            foundFormatIndex = formats.Count;
                            formats.Add(format);
                        }
                        mediaFormatMappings[i, j] = foundFormatIndex;
                    }
                }
                // The server receives the deduplicated list, and the table records which entry
                // belongs to each reference and mapping.
                populate.MediaFormats = formats;


                // The id filter is overwritten with the reference ids, in reference order,
                // replacing any ids the caller set.
                query.Filter.Id = mediaItemReferences.Select(i => i.Id).ToList();
            }

            query.Populate = populate;

            var mediaItems = MediaService.Find(query);

            // mediaFormatMappings stays null when no references were given.
            return descriptor.Populate(type, mediaItemReferences, mediaItems, mediaFormatMappings);
        }

        /// <summary>
        /// Types are checked in the order written. MetadataDefinition is checked first, then any
        /// type assignable to MediaItem, then exact matches only. A type with no branch throws
        /// NotImplementedException.
        /// </summary>
        public IIVQueryable<T> Query<T>()
        {
            if (typeof(T) == typeof(MetadataDefinition))
            {
                return new IVQueryable<T, MetadataDefinitionExpressionParser>(this, new MetadataDefinitionExpressionParser());
            }
            if (typeof(MediaItem).IsAssignableFrom(typeof(T)))
            {
                // T is not constrained to MediaItem, so the parser and queryable types are closed
                // over T by reflection. The parser must have a constructor taking the options and
                // the object cache.
                var parserType = typeof(MediaItemExpressionParser<>).MakeGenericType(typeof(T));
                var parser = Activator.CreateInstance(parserType, _options, _objectCache);
                return (IIVQueryable<T>)Activator.CreateInstance(typeof(IVQueryable<,>).MakeGenericType(typeof(T), parserType), this, parser);
            }
            if (typeof(T) == typeof(Vault))
            {
                return new IVQueryable<T, VaultExpressionParser>(this, new VaultExpressionParser());
            }
            if (typeof(T) == typeof(ImageFormat))
            {
                return new IVQueryable<T, ImageFormatExpressionParser>(this, new ImageFormatExpressionParser());
            }
            if (typeof(T) == typeof(MediaFormatBase))
            {
                return new IVQueryable<T, MediaFormatBaseExpressionParser>(this, new MediaFormatBaseExpressionParser());
            }
            if (typeof(T) == typeof(WebMediaFormat))
            {
                return new IVQueryable<T, WebMediaFormatExpressionParser>(this, new WebMediaFormatExpressionParser());
            }
            if (typeof(T) == typeof(ThumbnailFormat))
            {
                return new IVQueryable<T, ThumbnailFormatExpressionParser>(this, new ThumbnailFormatExpressionParser());
            }
            if (typeof(T) == typeof(Category))
            {
                return new IVQueryable<T, CategoryExpressionParser>(this, new CategoryExpressionParser());
            }
            if (typeof(T) == typeof(GlobalRoleIdentity))
            {
                return new IVQueryable<T, GlobalRoleIdentityExpressionParser>(this, new GlobalRoleIdentityExpressionParser());
            }
            if (typeof(T) == typeof(WebMedia))
            {
                return new IVQueryable<T, TransformableMediaExpressionParser<WebMedia, WebMediaFormat>>(this, new TransformableMediaExpressionParser<WebMedia, WebMediaFormat>(_options, _objectCache));
            }
            if (typeof(T) == typeof(Media))
            {
                return new IVQueryable<T, MediaExpressionParser<Media, MediaFormatBase>>(this, new MediaExpressionParser<Media, MediaFormatBase>(_options, _objectCache));
            }            
            if (typeof(T) == typeof(Thumbnail))
            {
                return new IVQueryable<T, TransformableMediaExpressionParser<Thumbnail, ThumbnailFormat>>(this, new TransformableMediaExpressionParser<Thumbnail, ThumbnailFormat>(_options, _objectCache));
            }
            if (typeof(T) == typeof(Image))
            {
                return new IVQueryable<T, TransformableMediaExpressionParser<Image, ImageFormat>>(this, new TransformableMediaExpressionParser<Image, ImageFormat>(_options, _objectCache));
            }
            if (typeof(T) == typeof(Video))
            {
                return new IVQueryable<T, TransformableMediaExpressionParser<Video, VideoFormat>>(this, new TransformableMediaExpressionParser<Video, VideoFormat>(_options, _objectCache));
            }
            if (typeof(T) == typeof(VaultStatistics))
            {
                return new IVQueryable<T, VaultStatisticsExpressionParser>(this, new VaultStatisticsExpressionParser());
            }
            throw new NotImplementedException("Queries over " + typeof(T).FullName + " is not implemented");
        }


        /// <summary>
        /// Adds an id filter to Query&lt;T&gt;(), so T must be one of the types Query&lt;T&gt;
        /// handles.
        /// </summary>
        public IIVQueryable<T> Load<T>(int id) where T : IItem<int>
        {
            return Query<T>().Where(x => x.Id == id);
        }

        /// <summary>
        /// The lambda captures ids, and the filter expression holds a Contains call over that
        /// sequence.
        /// </summary>
        public IIVQueryable<T> Load<T>(IEnumerable<int> ids) where T : IItem<int>
        {
            return Query<T>().Where(x => ids.Contains(x.Id));
        }

        /// <summary>
        /// Dispatch uses the type argument T, not the item's runtime type. A MediaFormatBase stored
        /// through a T of object, for example, throws NotImplementedException.
        /// </summary>
        public void Store<T>(T item) where T : class
        {
            if (typeof (T)== typeof (GlobalRoleIdentity))
            {
                var role = item as GlobalRoleIdentity;
                // Nothing from the service is copied back onto the role.
                CreateChannel<IGlobalRoleIdentityService>().Store(role);
            }
            else
            if (typeof (MediaFormatBase).IsAssignableFrom(typeof (T)))
            {
                var service = CreateChannel<IMediaFormatService>();
                var format = (MediaFormatBase) (object) item;
                // Only Id, IsInUse, MediaFormatOutputType, Name and SystemFormat from the service
                // result are written back onto the caller's instance. Other members keep the
                // values the caller sent.
                var result = service.Store(format);
                format.Id = result.Id;
                format.IsInUse = result.IsInUse;
                format.MediaFormatOutputType = result.MediaFormatOutputType;
                format.Name = result.Name;
                format.SystemFormat = result.SystemFormat;
            }
            else if (typeof(MediaShare) == typeof(T))
            {
                var service = CreateChannel<IMediaShareService>();
                var mediaShare = (MediaShare) (object) item;
                    Common.Data.MediaShare result = service.Save(mediaShare);
                    // The caller's instance is updated in place from the saved copy, and the same
                    // happens for collections below.
                    mediaShare.CopyFrom(result);
            }
            else if (typeof(Collection) == typeof(T))
            {
                var service = CreateChannel<ICollectionService>();
                var collection = (Collection)(object)item;
                var result = service.Save(collection);
                collection.CopyFrom(result);
            }
            else
            {
                throw new NotImplementedException("Store of " + typeof(T).FullName + " is not implemented");
            }

        }

        /// <summary>
        /// Returns the object received when HTTP GET is performed.
        /// </summary>
        public object Get(string path)
        {
            // No result type is passed, so the REST channel decides what object to return.
            return ClientChannelFactory.CreateRestChannel().Get(path, null, _options.ApiVersion);
        }

        public T Get<T>(string path)
        {
            return Get<T>(path, null);
        }

        /// <summary>
        /// The parameters are turned into a query string and appended after "?". When that string
        /// is empty the path is sent unchanged. The result is cast to T, which throws if the
        /// channel returns another type.
        /// </summary>
        public T Get<T>(string path, NameValueCollection parameters)
        {
            var pathWithQuery = path;
            var queryString = NameValueCollectionExtensions.ToQuery(parameters);
            if (!string.IsNullOrEmpty(queryString))
            {
                pathWithQuery = pathWithQuery + "?" + queryString;
            }
            return (T)ClientChannelFactory.CreateRestChannel().Get(pathWithQuery, typeof(T), _options.ApiVersion);
        }

        /// <summary>
        /// Posts any object with a DataContractAttribute as json.
        /// </summary>
        public object Post(string path, object arg)
        {
            return ClientChannelFactory.CreateRestChannel().Post(path, arg, null, _options.ApiVersion);
        }

        public T Post<T>(string path, object arg)
        {
            // Like Get<T>, the response type is passed to the channel and the result is cast to T.
            return (T)ClientChannelFactory.CreateRestChannel().Post(path, arg, typeof(T), _options.ApiVersion);
        }
    }

    /// <summary>
    /// Raised for failures on the client side; it adds no fields to Exception.
    /// </summary>
    [Serializable]
    public class QuasaRoClientException : Exception
    {
        public QuasaRoClientException()
        {}

        public QuasaRoClientException(string message)
            : base(message)
        {}

        public QuasaRoClientException(string message, Exception innerException) : base(message, innerException)
        {}

        public QuasaRoClientException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {}

        /// <summary>
        /// string.Format throws FormatException when the placeholders and args do not match. A call
        /// with one string argument binds to the message constructor instead.
        /// </summary>
        public QuasaRoClientException(string format, params object[] args)
            : this(string.Format(format, args))
        {}

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }


    /// <summary>
    /// Wraps an error reported by the server, keeping the server's message, stack trace and
    /// exception type apart from the local exception data.
    /// </summary>
    [Serializable]
    public class QuasaRoServerException : Exception
    {
        public string ServerMessage { get; set; }
        public string ServerStackTrace { get; set; }
        public string ServerExceptionType { get; set; }

        public QuasaRoServerException()
        { }

        public QuasaRoServerException(string message)
            : base(message)
        { }

        public QuasaRoServerException(string message, Exception innerException)
            : base(message, innerException)
        { }

        /// <summary>
        /// Only ServerMessage and ServerStackTrace are restored, matching what GetObjectData
        /// writes. ServerExceptionType is not carried through serialization.
        /// </summary>
        public QuasaRoServerException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            ServerMessage = info.GetString("ServerMessage");
            ServerStackTrace = info.GetString("ServerStackTrace");
        }

        public QuasaRoServerException(string format, params object[] args)
            : this(string.Format(format, args))
        { }

        /// <summary>
        /// The message is a readable summary of the error, and the error's InnerException chain
        /// becomes a chain of nested exceptions.
        /// </summary>
        [CLSCompliant(false)]
        public QuasaRoServerException(HttpError httpError)
            : this(MakeErrorMessage(httpError), MakeInnerException(httpError))
        {
            // ServerMessage prefers ExceptionMessage and falls back to Message. A null httpError
            // leaves all three properties null.
            ServerMessage = httpError?.ExceptionMessage ?? httpError?.Message;
            ServerStackTrace = httpError?.StackTrace;
            ServerExceptionType = httpError?.ExceptionType;
        }

        /// <summary>
        /// This recurses through the constructor, so each level of the HttpError chain becomes one
        /// nested QuasaRoServerException, ending at the first null InnerException.
        /// </summary>
        private static QuasaRoServerException MakeInnerException(HttpError httpError)
        {
            if (httpError?.InnerException == null)
            {
                return null;
            }
            return new QuasaRoServerException(httpError.InnerException);
        }

        /// <summary>
        /// Each non-blank field becomes one "Label: value" line, in a fixed order. If every field
        /// is blank the result is an empty string, while a null error gives a placeholder text.
        /// </summary>
        private static string MakeErrorMessage(HttpError httpError)
        {
            if (httpError == null)
            {
                return "<Empty HttpError>";
            }
            var builder = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(httpError.Message))
                builder.AppendLine("Message: " + httpError.Message);
            
            if (!string.IsNullOrWhiteSpace(httpError.MessageDetail))
                builder.AppendLine("MessageDetail: " + httpError.MessageDetail);
            
            if (!string.IsNullOrWhiteSpace(httpError.ExceptionType))
                builder.AppendLine("ExceptionType: " + httpError.ExceptionType);
            
            if (!string.IsNullOrWhiteSpace(httpError.ExceptionMessage))
                builder.AppendLine("ExceptionMessage: " + httpError.ExceptionMessage);
            
            if (!string.IsNullOrWhiteSpace(httpError.StackTrace))
                builder.AppendLine("StackTrace: " + httpError.StackTrace);

            return builder.ToString();
        }

        /// <summary>
        /// Writes the two server fields before the base data, under the same keys the serialization
        /// constructor reads.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("ServerMessage", ServerMessage);
            info.AddValue("ServerStackTrace", ServerStackTrace);
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// Error payload from the server; InnerException nests the same shape for chained errors.
    /// </summary>
    public class HttpError
    {
        public string ExceptionMessage { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public string ExceptionType { get; set; }
        public HttpError InnerException { get; set; }
        public string MessageDetail { get; set; }
    }
}
