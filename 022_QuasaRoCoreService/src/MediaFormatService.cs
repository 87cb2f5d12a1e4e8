using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Stores media formats as rows of the MediaFormats table: the format's type is a type
    /// registration and its settings are JSON in Data, so two
    /// formats with the same settings find the same row (Hash is the MD5 of the JSON: the column
    /// holds 32 characters).
    /// </summary>
    internal class MediaFormatService : ServiceBase, IInnerMediaFormatService
    {
        /// <summary>
        /// The system formats that are converted for every media item and indexed with it.
        /// </summary>
        private static readonly IDictionary<IndexFormat, Func<MediaFormatBase>> IndexedFormats = new Dictionary<IndexFormat, Func<MediaFormatBase>>
        {
            [IndexFormat.Original] = () => new OriginalFormat(),
            [IndexFormat.SmallThumb] = () => CreateThumbnail(100, 0, ResizeMode.ScaleToFit, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.MediumThumb] = () => CreateThumbnail(200, 0, ResizeMode.ScaleToFit, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.LargeThumb] = () => CreateThumbnail(400, 0, ResizeMode.ScaleToFit, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.VeryLargeThumb] = () => CreateThumbnail(800, 0, ResizeMode.ScaleToFit, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.Square35] = () => CreateThumbnail(35, 35, ResizeMode.ScaleToFill, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.Square50] = () => CreateThumbnail(50, 50, ResizeMode.ScaleToFill, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.Square75] = () => CreateThumbnail(75, 75, ResizeMode.ScaleToFill, MediaFormatOutputTypes.WebSafe),
            [IndexFormat.MediumImageJpg] = () => CreateThumbnail(400, 0, ResizeMode.ScaleToFit, MediaFormatOutputTypes.Jpeg),
        };

        public MediaFormatService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual OriginalFormat OriginalFormat
        {
            get { return ApplicationInstance.OriginalFormat; }
        }

        public virtual MediaFormatBase GetById(int id)
        {
            var dbFormat = MediaFormatRepository.GetById(id);
            return dbFormat == null ? null : ConvertToFormat(dbFormat);
        }

        public virtual T EnsureSystemFormat<T>(T template) where T : MediaFormatBase
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }
            var dbFormat = ConvertToDbFormat(template);
            dbFormat.Id = 0;
            dbFormat.SystemFormat = true;
            return ApplicationInstance.GetSystemFormat(dbFormat.Hash, dbFormat.TypeId, () =>
            {
                var found = MediaFormatRepository.Find(dbFormat);
                if (found == null)
                {
                    MediaFormatRepository.Store(dbFormat);
                    found = dbFormat;
                }
                return ConvertToFormat(found) as T;
            });
        }

        public virtual DbMediaFormat ConvertToDbFormat(MediaFormatBase format)
        {
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            // Identity and bookkeeping fields are columns of their own, so they are left out of
            // the settings JSON and thereby out of the hash.
            var settings = format.Clone();
            settings.Id = 0;
            settings.Name = null;
            settings.SystemFormat = null;
            settings.IsInUse = null;
            var data = JsonConverter.Default.Serialize(settings);
            return new DbMediaFormat
            {
                Id = format.Id,
                TypeId = TypeRegistrationService.GetTypeId(format.GetType()),
                Data = data,
                Hash = ComputeHash(data),
                // The column is required; a format without a name (system formats) is named after
                // its type.
                Name = format.Name ?? format.GetType().Name,
                SystemFormat = format.SystemFormat ?? false
            };
        }

        public virtual MediaFormatBase ConvertToFormat(DbMediaFormat dbFormat)
        {
            if (dbFormat == null)
            {
                throw new ArgumentNullException("dbFormat");
            }
            var type = TypeRegistrationService.GetType(dbFormat.TypeId);
            if (type == null)
            {
                throw new QuasaRoCoreException("Cannot find the type registration " + dbFormat.TypeId + " of media format " + dbFormat.Id);
            }
            var format = string.IsNullOrEmpty(dbFormat.Data)
                ? (MediaFormatBase)Activator.CreateInstance(type)
                : (MediaFormatBase)JsonConverter.Default.Deserialize(dbFormat.Data, type);
            format.Id = dbFormat.Id;
            format.Name = dbFormat.Name;
            format.SystemFormat = dbFormat.SystemFormat;
            return format;
        }

        public virtual List<MediaFormatBase> Find(MediaFormatQuery q)
        {
            var filter = q?.Filter ?? new MediaFormatFilter();
            var example = filter.Format;
            IEnumerable<DbMediaFormat> dbFormats;
            if (example.Id > 0)
            {
                var dbFormat = MediaFormatRepository.GetById(example.Id);
                dbFormats = dbFormat == null ? new DbMediaFormat[0] : new[] { dbFormat };
            }
            else if (example.GetType() == typeof(MediaFormatBase))
            {
                // A plain MediaFormatBase sets no settings: every format matches its name and
                // system flag, when they are set.
                dbFormats = MediaFormatRepository.GetAll()
                    .Where(f => example.Name == null || string.Equals(f.Name, example.Name))
                    .Where(f => !example.SystemFormat.HasValue || f.SystemFormat == example.SystemFormat.Value);
            }
            else
            {
                var exampleDbFormat = ConvertToDbFormat(example);
                var dbFormat = MediaFormatRepository.Find(exampleDbFormat);
                // An example that does not say whether it is a system format matches either.
                if (dbFormat == null && !example.SystemFormat.HasValue)
                {
                    exampleDbFormat.SystemFormat = true;
                    dbFormat = MediaFormatRepository.Find(exampleDbFormat);
                }
                // A template without a name describes a system format, made on first use as FindFormats does:
                // callers such as the video information generators take the one format they ask for.
                if (dbFormat == null && example.Name == null && !example.SystemFormat.HasValue)
                {
                    return new List<MediaFormatBase> { EnsureSystemFormat(example.Clone()) };
                }
                dbFormats = dbFormat == null ? new DbMediaFormat[0] : new[] { dbFormat };
            }

            var formats = dbFormats.Select(ConvertToFormat).ToList();
            if (q != null && q.Populate.IsInUse)
            {
                foreach (var format in formats)
                {
                    format.IsInUse = MediaFormatRepository.FormatHasMediaContentReferences(format.Id);
                }
            }
            return formats;
        }

        public virtual MediaFormatBase Store(MediaFormatBase format)
        {
            ThrowUnlessRole(GlobalRoles.MediaFormatAdministrator);
            if (format == null)
            {
                throw new ArgumentNullException("format");
            }
            if (format.SystemFormat == true)
            {
                return EnsureSystemFormat(format);
            }
            var dbFormat = ConvertToDbFormat(format);
            MediaFormatRepository.Store(dbFormat);
            return ConvertToFormat(dbFormat);
        }

        public virtual void Delete(int formatId)
        {
            ThrowUnlessRole(GlobalRoles.MediaFormatAdministrator);
            // Only marks the format as deleted; CleanUpDeletedFormats removes it with its content.
            MediaFormatRepository.Delete(formatId);
        }

        public virtual IList<MediaFormatBase> FindFormats(IList<MediaFormatBase> templates)
        {
            var formats = new List<MediaFormatBase>();
            if (templates == null)
            {
                return formats;
            }
            foreach (var template in templates)
            {
                if (template == null)
                {
                    continue;
                }
                if (template is OriginalFormat)
                {
                    formats.Add(OriginalFormat);
                    continue;
                }
                var found = Find(new MediaFormatQuery { Filter = new MediaFormatFilter { Format = template } }).FirstOrDefault();
                // A template that matches no stored format describes a system format, which is
                // created on first use.
                formats.Add(found ?? EnsureSystemFormat(template.Clone()));
            }
            return formats;
        }

        public virtual void CleanUpDeletedFormats()
        {
            MediaFormatRepository.CleanUpDeletedContent();
        }

        public virtual bool EnsureFormatsAreMarkedForIndexing()
        {
            bool updated = false;
            foreach (var indexFormat in IndexedFormats.Keys)
            {
                var format = GetIndexedFormat(indexFormat);
                var dbFormat = MediaFormatRepository.GetById(format.Id);
                if (dbFormat != null && !dbFormat.Index)
                {
                    dbFormat.Index = true;
                    MediaFormatRepository.Store(dbFormat);
                    updated = true;
                }
            }
            return updated;
        }

        public virtual MediaFormatBase GetIndexedFormat(IndexFormat indexFormat)
        {
            Func<MediaFormatBase> createFormat;
            if (!IndexedFormats.TryGetValue(indexFormat, out createFormat))
            {
                return null;
            }
            var template = createFormat();
            if (template is OriginalFormat)
            {
                return OriginalFormat;
            }
            return EnsureSystemFormat(template);
        }

        private static MediaFormatBase CreateThumbnail(int width, int height, ResizeMode resizeMode, MediaFormatOutputTypes outputType)
        {
            var format = new ThumbnailFormat { MediaFormatOutputType = outputType };
            format.Effects.Add(new ResizeEffect(width, height, resizeMode));
            return format;
        }

        private static string ComputeHash(string data)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty));
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }
    }
}
