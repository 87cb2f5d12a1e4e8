using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Linq;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.DataAccess.Repositories
{
	/// <summary>
	/// Repository for accessing conversion information
	/// </summary>
	class MediaConversionRepository : IvRepositoryBase, IMediaConversionRepository
	{
		/// <summary>
		/// Retreive all converter types from the database
		/// </summary>
		/// <returns></returns>
		public virtual IList<DbMediaConverterType> GetAllMediaConverterTypes()
		{
			using (var db = CreateContext())
			{
				// Highest priority first, so callers that walk the list try preferred converters
				// before others.
				var query = from x in db.MediaConverterTypes
				            orderby x.Priority descending
				            select x;
				return query.ToList();
			}
		}

		/// <summary>
		/// Retreive a converter type from the database
		/// </summary>
		/// <param name="mediaConverterType"></param>
		/// <returns></returns>
		public virtual DbMediaConverterType GetMediaConverterType(string mediaConverterType)
		{
			using (var db = CreateContext())
			{
				// Returns null when no converter type has this exact type name.
				return (from cache in db.MediaConverterTypes
				        where string.Equals(cache.Type, mediaConverterType)
				        select cache).FirstOrDefault();
			}
		}

		/// <summary>
		/// Store a new converter type to the database
		/// </summary>
		/// <param name="mediaConverterType"></param>
		public virtual void RegisterMediaConverterType(DbMediaConverterType mediaConverterType)
		{
			using (var db = CreateContext())
			{
				db.MediaConverterTypes.Add(mediaConverterType);
				db.SaveChanges();
			}
		}

		/// <summary>
		/// Save an updated media converter type to the database
		/// </summary>
		/// <param name="mediaConverterType"></param>
		public virtual void UpdateMediaConverterType(DbMediaConverterType mediaConverterType)
		{
			using (var db = CreateContext())
			{
				// Attach then mark modified so every column is written without loading the row
				// first; the entity's key must match an existing row.
				db.MediaConverterTypes.Attach(mediaConverterType);
				db.MarkUnchangedObjectAsModified(mediaConverterType);
				db.SaveChanges();
			}
		}

		/// <summary>
		/// Delete a media converter type from the database
		/// </summary>
		/// <param name="mediaConverterTypeId"></param>
		public virtual void DeleteMediaConverterType(int mediaConverterTypeId)
		{
			using (var db = CreateContext())
			{
				// A missing id is ignored, so deleting twice does not throw.
				var mediaConverterType = db.MediaConverterTypes.Find(mediaConverterTypeId);
				if (mediaConverterType == null)
				{
					return;
				}

				db.MediaConverterTypes.Remove(mediaConverterType);
				db.SaveChanges();
			}
		}

		/// <summary>
		/// Gets a instanced converter of all registered media converters
		/// </summary>
		[Obsolete("Use IInnerMediaConversionService.ActiveMediaConverters instead")]
		public virtual IList<CorePluginInfo<IMediaConverter>> GetActiveMediaConverters(IServiceFactory serviceFactory)
		{
			var mediaConverters = GetAllMediaConverterTypes();
			var result = new List<CorePluginInfo<IMediaConverter>>();
			foreach (var mediaConverter in mediaConverters)
			{
				// A converter that fails to construct or initialise is logged and skipped, so one
				// bad registration does not stop the others from loading.
				try
				{
					var instance = new CorePluginInfo<IMediaConverter>(mediaConverter.MediaConverterTypeId, mediaConverter.Type, mediaConverter.Settings);
					instance.Instance.Init(serviceFactory);
					result.Add(instance);
				}
				catch (Exception ex)
				{
					Log.Error($"Unable to create instance of Converter {mediaConverter.Type}({mediaConverter.MediaConverterTypeId}).", ex);
				}
			}
			return result;
		}

		/// <summary>
		/// Adds a new conversion effect factory type to the database
		/// </summary>
		/// <param name="effectFactoryType"></param>
		public virtual void RegisterConversionEffectFactoryType(DbConversionEffectFactoryType effectFactoryType)
		{
			try
			{
				using (var db = CreateContext())
				{
					db.ConversionEffectFactoryTypes.Add(effectFactoryType);
					db.SaveChanges();
				}
			}
			catch (Exception x)
			{
				ParseAndLogException("Unable to create conversion effect factory type: ", x);
				// Rethrown after logging so the caller still sees the failure.
				throw;
			}
		}

		/// <summary>
		/// Gets all conversion effect factory types from the database
		/// </summary>
		/// <returns></returns>
		public virtual IList<DbConversionEffectFactoryType> GetAllConversionEffectFactoryTypes()
		{
			using (var db = CreateContext())
			{
				return db.ConversionEffectFactoryTypes.ToList();
			}
		}

		/// <summary>
		/// Gets all the instanced conversion effect factory configured in the database
		/// </summary>
		/// <returns></returns>
		public virtual Dictionary<int, IConversionEffectFactory> GetActiveConversionEffectFactories()
		{
			var result = new Dictionary<int, IConversionEffectFactory>();
			var effectFactories = GetAllConversionEffectFactoryTypes();
			var typeConverter = new TypeNameConverter();
			foreach (var effectFactory in effectFactories)
			{
				// Unlike converters, a single unresolvable or wrongly typed factory throws and
				// aborts the whole load.
				var type = typeConverter.ConvertFrom(effectFactory.Type) as Type;
				if (type == null)
				{
					throw new ApplicationException(string.Format("Error reading conversion effect factory type with id {0}. Cannot find type named {1}", effectFactory.ConversionEffectFactoryTypeId, effectFactory.Type));
				}

				var instance = Activator.CreateInstance(type) as IConversionEffectFactory;
				if (instance == null)
				{
					throw new ApplicationException("Error instancing type " + type.FullName + ". A conversion effect factory type needs to implement " + typeof(IConversionEffectFactory).FullName);
				}

				instance.Configure(effectFactory.Configuration);
				// Add throws on a duplicate id, so each factory type id must be unique.
				result.Add(effectFactory.ConversionEffectFactoryTypeId, instance);
			}
			return result;
		}

		/// <summary>
		/// Marks all media that were created from a source media with a specified format for regeneration. 
		/// Marks all media except those media that have been converted using a specific ConverterType.
		/// When all media have been updated, new source formats (with a different ConverterType) will
		/// generate new derived image for end users.
		/// <example>
		///     <para>Format A is generated using a ConverterType 1. </para>
		///     <para>All derived media with source format A will be marked for regeneration,</para>
		///     <para>except those derived media that have been converted using ConverterType 2</para>
		/// </example>
		/// </summary>
		/// <param name="originalContentType">Content type to match for conversions</param>
		/// <param name="originalFormatId"></param>
		/// <param name="converterTypeId"></param>
		public virtual int MarkContentForRegenerate(string originalContentType, int originalFormatId, int converterTypeId)
		{
			// A null content type would make the SQL equality comparison match nothing, so it is
			// rejected up front.
			if (originalContentType == null)
			{
				throw new ArgumentNullException(nameof(originalContentType));
			}
			using (var db = CreateContext())
			{
				var originalContentTypeParam = new SqlParameter("@originalContentType", System.Data.SqlDbType.NVarChar)
				{
					Value = originalContentType
				};
				var originalFormatIdParam = new SqlParameter("@originalFormatId", System.Data.SqlDbType.Int)
				{
					Value = originalFormatId
				};
				var converterTypeIdParam = new SqlParameter("@converterTypeId", System.Data.SqlDbType.Int)
				{
					Value = converterTypeId
				};
				// Marks every reference in any version that has the given source format and
				// content type, skipping references made by the given converter; a null converter
				// type is marked too, because "<>" alone would not match null. Returns the number
				// of rows updated.
				return db.Database.ExecuteSqlCommand(@"
UPDATE MediaContentReferences SET RegenerateMedia=1
		WHERE VersionId IN(
			SELECT VersionId from MediaContentReferences where MediaConversionId=@originalFormatId and ContentType=@originalContentType
		)
		AND (MediaConverterTypeId<>@converterTypeId or MediaConverterTypeId is null)
", originalContentTypeParam, originalFormatIdParam, converterTypeIdParam);
			}
		}

		/// <summary>
		/// Mark all media content in a specified storage for regeneration
		/// </summary>
		/// <param name="storageId"></param>
		/// <param name="originalFormatId"></param>
		/// <param name="contentTypePrefix"></param>
		/// <returns></returns>
		public virtual int MarkContentInStorageForRegenerate(int storageId, int originalFormatId, string contentTypePrefix)
		{
			using (var db = CreateContext())
			{
				var originalFormatIdParam = new SqlParameter("@originalFormatId", System.Data.SqlDbType.Int)
				{
					Value = originalFormatId
				};
				var mediaStorageTypeIdParam = new SqlParameter("@mediaStorageTypeId", System.Data.SqlDbType.Int)
				{
					Value = storageId
				};

				var cmd = @"
UPDATE MediaContentReferences SET RegenerateMedia=1
		WHERE VersionId IN(
			SELECT VersionId from MediaContentReferences where MediaConversionId=@originalFormatId and MediaStorageTypeId=@mediaStorageTypeId
		)
";
				// Without a prefix every content type in the matching versions is marked.
				if (string.IsNullOrWhiteSpace(contentTypePrefix))
				{
					return db.Database.ExecuteSqlCommand(cmd, originalFormatIdParam, mediaStorageTypeIdParam);
				}
				
				// The prefix filter applies to the rows being updated, not to the subquery that
				// picks the versions.
				cmd += " AND ContentType LIKE @contentTypePrefix";
				var contentTypePrefixParam = new SqlParameter("@contentTypePrefix", System.Data.SqlDbType.NVarChar)
				{
					Value = contentTypePrefix + "%"
				};
				return db.Database.ExecuteSqlCommand(cmd, originalFormatIdParam, mediaStorageTypeIdParam, contentTypePrefixParam);
			}
		}

	}
}
