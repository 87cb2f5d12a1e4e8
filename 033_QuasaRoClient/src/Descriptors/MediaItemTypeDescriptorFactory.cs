/*
 * Builds and caches, per CLR type, a descriptor that maps the type's properties to metadata
 * queries and media formats. Parse reads the attributes once per type and caches the result.
 * GetDescriptor then builds a population query from the mappings and has the media service prepare
 * it, storing the prepared query on the descriptor. Preparation repeats on each call while the
 * descriptor reports its query as incomplete, or when refresh is requested. ClearCache drops all
 * descriptors so types are parsed again.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Reflection;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Client.Descriptors
{
	public static class MediaItemTypeDescriptorFactory
	{
		/// <summary>
		/// Shared across threads. ConcurrentDictionary.GetOrAdd may run Parse more than once for
		/// the same type under contention, but only one result is stored.
		/// </summary>
		private static readonly ConcurrentDictionary<Type, MediaItemTypeDescriptor> Cache = new ConcurrentDictionary<Type, MediaItemTypeDescriptor>();
		private static ILogger _logger;
		private static ILogger Logger => _logger ?? (_logger = LogUtil.Logger(nameof(MediaItemTypeDescriptorFactory)));

		/// <summary>
		/// A Parse exception propagates out of GetOrAdd, and nothing is cached for that type.
		/// </summary>
		public static MediaItemTypeDescriptor GetDescriptor(IClient client, Type type, bool refresh = false)
		{
			// Parse if not in the cache
			var descriptor = Cache.GetOrAdd(type, (_) => Parse(type));

			// refresh forces a new preparation even when the cached query is complete.
			if (refresh || !descriptor.IsCachedPopulateQueryComplete)
			{
				// A prepared query that is still incomplete means some mappings did not resolve,
				// so the warning lists them before preparing again.
				if (!refresh && descriptor.CachedPopulateQuery != null)
				{
					// Lists properties whose metadata definition id or media format id is still 0.
					// For example, it ends "...properties. Title,Thumb" after the trailing comma
					// is trimmed.
					var message = $"The type {type.FullName} does not have matching metadata/mediaFormats in the database for the following properties. ";
					message =
						descriptor.MetadataMappings.Where(metadataMapping => metadataMapping.MetadataDefinitionId == 0)
							.Aggregate(message, (current, metadataMapping) => current + $"{metadataMapping.Property.Name},");
					message = descriptor.MediaFormatMappings.Where(formatMapping => formatMapping.MediaFormatId == 0)
						.Aggregate(message, (current, formatMapping) => current + $"{formatMapping.Property.Name},");
					message = message.TrimEnd(',', ' ');
					Logger?.LogWarning(message);
				}

				// Create the query to run 
				var query = descriptor.CreatePopulationQueryBase();
				foreach (var metadataMapping in descriptor.MetadataMappings)
				{
					query.Metadata.Add(metadataMapping.MetadataQuery.Clone());
				}
				foreach (var formatMapping in descriptor.MediaFormatMappings)
				{
					query.MediaFormats.Add(formatMapping.Format.Clone());
				}

				// Prepare the query in case of uncached metadata/mediaformats
				var mediaService = client.CreateChannel<QuasaRo.Common.Services.IMediaService>();
				// Each pass makes one service call. The result replaces the descriptor's cached
				// query.
				descriptor.UpdateCachedPopulateQuery(mediaService.PreparePopulateQuery(query));
			}
			return descriptor;
		}

		public static void ClearCache()
		{
			Cache.Clear();
		}

		/// <summary>
		/// Throws for a type that is neither MediaItem-derived nor decorated with
		/// MediaItemAttribute. Otherwise it collects a mapping for every property that carries a
		/// metadata attribute or has a Media-derived type.
		/// </summary>
		private static MediaItemTypeDescriptor Parse(Type type)
		{
			var descriptor = new MediaItemTypeDescriptor();

			// A plain MediaItem gets a default population query and skips attribute and property
			// scanning.
			if (type == typeof(MediaItem))
			{
				descriptor.UpdateCachedPopulateQuery(new MediaItemPopulationQuery());
				return descriptor;
			}

			// Inherited attributes count, so a subclass of a decorated class is accepted.
			var mediaItemAttribute = type.GetCustomAttributes(typeof(MediaItemAttribute), true);
			if (mediaItemAttribute.Length == 0)
			{
				// MediaItem subclasses may omit the attribute; any other undecorated type fails
				// here.
				if (!typeof(MediaItem).IsAssignableFrom(type))
				{
					throw new FindMediaItemParserException("The type " + type.FullName + " cannot be parsed. It needs a MediaItemAttribute decorating the class.");
				}
			}
			else
			{
				descriptor.MediaItemAttribute = mediaItemAttribute[0] as MediaItemAttribute;
			}

			// Includes non-public instance properties, so private properties with attributes are
			// mapped too.
			var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
			foreach (var property in properties)
			{
				// Does it implement MetadataAttribute?
				var metadataMapping = ParseMetadataProperty(property);
				// A property with a metadata attribute is never also checked as a media format.
				if (metadataMapping != null)
				{
					descriptor.MetadataMappings.Add(metadataMapping);
				}
				else
				{
					// Does it implement MediaFormatAttribute?
					var mediaFormatMapping = ParseMediaProperty(property);
					if (mediaFormatMapping != null)
					{
						descriptor.MediaFormatMappings.Add(mediaFormatMapping);
					}
				}
			}

			return descriptor;
		}

		private static MediaFormatMapping ParseMediaProperty(PropertyInfo propertyInfo)
		{
			var type = propertyInfo.PropertyType;
			var mapping = new MediaFormatMapping
			{
				Property = propertyInfo
			};
			// Properties that are not Media-derived produce no mapping; the mapping object built
			// above is discarded.
			if (!typeof(Media).IsAssignableFrom(type))
			{
				return null;
			}
			// The attribute is looked up on the property's declared type, not on the property
			// itself. A Media type without it throws.
			var formatTypeAttribute = ReflectionUtil.GetAttribute<MediaFormatTypeAttribute>(type);
			if (formatTypeAttribute == null)
			{
				throw new InvalidAttributeException("The declared property type " + type.FullName +
													" has no " + typeof(MediaFormatTypeAttribute).FullName);
			}
			var formatType = formatTypeAttribute.FormatType;
			// A null FormatType yields no mapping rather than an error.
			if (formatType == null)
			{
				return null;
			}

			// Check if we have any effects to ignore (from the IgnoreEffectsAttribute)
			var ignoreEffectsAttr = ReflectionUtil.GetAttribute<IgnoreEffectsAttribute>(propertyInfo);
			if (ignoreEffectsAttr != null)
			{
				mapping.IgnoredEffects = ignoreEffectsAttr.EffectTypes;
			}


			// FormatType must have a constructor Activator can call with no arguments, and it must
			// derive from MediaFormatBase or the next check throws.
			var format = Activator.CreateInstance(formatType) as MediaFormatBase;
			if (format == null)
			{
				throw new InvalidAttributeException("You must specify a FormatType that inherits MediaFormatBase");
			}
			// The base format type itself has its output type reset to the enum's default value.
			if (formatType == typeof(MediaFormatBase))
			{
				format.MediaFormatOutputType = default(MediaFormatOutputTypes);
			}
			// Sorted by SortOrder, with ties kept in the order GetCustomAttributes returns. For
			// example, Crop with sortOrder 1 and Resize with sortOrder 2 are added crop first,
			// then resize.
			var effects = propertyInfo.GetCustomAttributes(typeof(EffectAttribute), true)
										.Cast<EffectAttribute>()
										.OrderBy(e => e.SortOrder)
										.ToList();
			if (format is TransformableFormat t)
			{
				foreach (var effect in effects)
				{
					var newEffect = effect.CreateEffect();
					t.Effects.Add(newEffect);
				}
			}
			else if (effects.Count > 0)
			{
				throw new InvalidAttributeException("This media does not implement effects.");
			}
			mapping.Format = format;
			return mapping;
		}

		private static MetadatMapping ParseMetadataProperty(PropertyInfo propertyInfo)
		{
			// Unlike effect attributes, inherited metadata attributes are not considered here.
			var metadataAtt = propertyInfo.GetCustomAttributes(typeof(MetadataAttribute), false);
			if (metadataAtt.Length != 0)
			{
				if (metadataAtt.Length > 1)
				{
					throw new FindMediaItemParserException("Cannot append multiple MetadataAttributes on the same property. " + PropertyDescription(propertyInfo));
				}
				// Each matched property gets its own query, built from the attribute's filter
				// values.
				var query = (metadataAtt[0] as MetadataAttribute).CreateQuery();
				return new MetadatMapping { MetadataQuery = query, Property = propertyInfo };
			}
			return null;
		}


		/// <summary>
		/// Builds a "Namespace.Type.Property" label for error messages, with placeholders when the
		/// property or its declaring type is null.
		/// </summary>
		private static string PropertyDescription(PropertyInfo property)
		{
			if (property == null)
			{
				return "null";
			}
			var t = property.DeclaringType;
			return (t == null ? "<unknown type>." : t.FullName) + "." + property.Name;
		}

	}
}
