/*
 * Lazily resolves and caches the system metadata definitions for media sizes, bitrates, audio
 * properties, duration, image analysis, tags, area of interest and description. On first access,
 * each getter calls EnsureMetadataDefinition with a fixed name, the System definition type and a
 * value type, and keeps the result in its field. Later reads therefore skip the service. Internal
 * setters let code in the same assembly preload or replace a cached definition. The obsolete
 * ImageWidth and ImageHeight properties forward to Width and Height and share their fields.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Util
{
	/// <summary>
	/// Serializable covers all fields, so the cached definitions and _service are serialized along
	/// with the instance.
	/// </summary>
	[Serializable]
	public class MetadataDefinitionCache : IMetadataDefinitionCache
	{
		private DbMetadataDefinition _width;
		private DbMetadataDefinition _height;
		
		[Obsolete("Use Width instead")]
		public DbMetadataDefinition ImageWidth
		{
			// This reads through Width, so both names return the same cached definition.
			get => Width;
			internal set => Width = value;
		}

		public DbMetadataDefinition Width
		{
			// Width is registered under the name "ImageWidth" with the Integer type. If the
			// service returns null, the field stays null and the next read asks the service again.
			get => _width ?? (_width = _service.EnsureMetadataDefinition(
				       "ImageWidth", MetadataDefinitionTypes.System, MetadataTypes.Integer));
			internal set => _width = value;
		}
	
		[Obsolete("Use Height instead")]
		public DbMetadataDefinition ImageHeight 
		{
			get => Height;
			internal set => Height = value;
		}

		private DbMetadataDefinition _videoBitrate;
		private DbMetadataDefinition _audioBitrate;
		private DbMetadataDefinition _audioChannels;
		private DbMetadataDefinition _audioSamplingRate;
		private DbMetadataDefinition _duration;
		private DbMetadataDefinition _azureImageAnalysis;
		private DbMetadataDefinition _tags;
		private DbMetadataDefinition _areaOfInterest;
		/// <summary>
		/// This field is required; the constructor throws ArgumentNullException when it is null.
		/// </summary>
		private readonly IMetadataDefinitionService _service;
		private DbMetadataDefinition _description;

		public DbMetadataDefinition Height
		{
			// Height is registered under the name "ImageHeight" with the Integer type, the same
			// way Width is.
			get => _height ?? (_height = _service.EnsureMetadataDefinition(
				       "ImageHeight", MetadataDefinitionTypes.System, MetadataTypes.Integer));
			internal set => _height = value;
		}

		public DbMetadataDefinition VideoBitrate
		{
			get
			{
				// The bitrate, channel and sampling-rate definitions all use the Integer type.
				return _videoBitrate ?? (_videoBitrate = _service.EnsureMetadataDefinition("VideoBitrate", MetadataDefinitionTypes.System, MetadataTypes.Integer));
			}
			internal set { _videoBitrate = value; }

		}

		public DbMetadataDefinition AudioBitrate
		{
			get
			{
				return _audioBitrate ?? (_audioBitrate = _service.EnsureMetadataDefinition("AudioBitrate", MetadataDefinitionTypes.System, MetadataTypes.Integer));
			}
			internal set { _audioBitrate = value; }

		}

		public DbMetadataDefinition AudioChannels
		{
			get
			{
				return _audioChannels ?? (_audioChannels = _service.EnsureMetadataDefinition("AudioChannels", MetadataDefinitionTypes.System, MetadataTypes.Integer));
			}
			internal set { _audioChannels = value; }

		}

		public DbMetadataDefinition AudioSamplingRate
		{
			get
			{
				return _audioSamplingRate ?? (_audioSamplingRate = _service.EnsureMetadataDefinition("AudioSamplingRate", MetadataDefinitionTypes.System, MetadataTypes.Integer));
			}
			internal set { _audioSamplingRate = value; }

		}

		public DbMetadataDefinition Duration
		{
			get
			{
				// Duration is the only definition here with the Decimal type.
				return _duration ?? (_duration = _service.EnsureMetadataDefinition("Duration", MetadataDefinitionTypes.System, MetadataTypes.Decimal));
			}
			internal set { _duration = value; }

		}

		public DbMetadataDefinition AzureImageAnalysis
		{
			get
			{
				// Image analysis, tags and area of interest are all stored as LongString.
				return _azureImageAnalysis ??
				       (_azureImageAnalysis = _service.EnsureMetadataDefinition("AzureImageAnalysis", MetadataDefinitionTypes.System, MetadataTypes.LongString));
			}
			internal set { _azureImageAnalysis = value; }
		}
		
		public DbMetadataDefinition Tags
		{
			get
			{
				return _tags ?? (_tags = _service.EnsureMetadataDefinition("Tags", MetadataDefinitionTypes.System, MetadataTypes.LongString));
			}
			internal set { _tags = value; }
		}
		
		public DbMetadataDefinition AreaOfInterest
		{
			get
			{
				return _areaOfInterest ??
				       (_areaOfInterest = _service.EnsureMetadataDefinition("AreaOfInterest", MetadataDefinitionTypes.System, MetadataTypes.LongString));
			}
			internal set { _areaOfInterest = value; }
		}
		
		public DbMetadataDefinition Description
		{
			get
			{
				// Description uses the String type rather than LongString.
				return _description ??
					(_description = _service.EnsureMetadataDefinition("Description",
						MetadataDefinitionTypes.System, MetadataTypes.String));
			}
			internal set { _description = value; }
		}

		public MetadataDefinitionCache(IMetadataDefinitionService service)
		{
			_service = service ?? throw new ArgumentNullException(nameof(service));
		}
	}
}
