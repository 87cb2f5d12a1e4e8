/*
 * Gives named read-only access to a fixed set of metadata definitions: dimensions, audio and video
 * stream properties, duration, image analysis, tags, area of interest and description.
 */
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Util
{
    /// <summary>
    /// Each property has only a getter, so callers cannot replace a definition through this
    /// interface.
    /// </summary>
    public interface IMetadataDefinitionCache
    {
        DbMetadataDefinition Width { get; }

        DbMetadataDefinition Height { get; }

        DbMetadataDefinition VideoBitrate { get; }

        DbMetadataDefinition AudioBitrate { get; }

        DbMetadataDefinition AudioChannels { get; }

        DbMetadataDefinition AudioSamplingRate { get; }

        DbMetadataDefinition Duration { get; }

        DbMetadataDefinition AzureImageAnalysis { get; }
        
        DbMetadataDefinition Tags { get; }

        DbMetadataDefinition AreaOfInterest { get; }
        
        DbMetadataDefinition Description { get; }
    }
}
