/*
 * Describes a shape as serialized data: one container component plus lists of video and audio
 * components. Every component inherits an id, its files and key-value metadata from ComponentType.
 * Video and audio components share codec, timing and packet fields through MediaComponentType.
 * Each timing value pairs a sample count with a rational time base. The types hold no logic:
 * value-type fields missing from the input keep their defaults, and missing lists stay null, so
 * readers must check for null.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace QuasaRo.Vidispine.Common.Data
{
    /// <summary>
    /// Marked not CLS-compliant because it exposes component types with unsigned integer fields,
    /// which the Common Language Specification excludes.
    /// </summary>
    [DataContract]
    [System.CLSCompliant(false)]
    public class ShapeDocument : DocumentBase
    {
        [DataMember(Name = "id")]
        public String Id;
        /// <summary>
        /// When the created key is absent the field stays at DateTime.MinValue, so check for that
        /// before treating it as a real time.
        /// </summary>
        [DataMember(Name = "created", IsRequired = false)]
        public DateTime Created;
        [DataMember(Name = "essenceVersion")]
        public int EssenceVersion;
        [DataMember(Name = "tag")]
        public List<String> Tag;
        [DataMember(Name = "mimeType")]
        public List<String> MimeType;
        [DataMember(Name = "containerComponent")]
        public ContainerComponent ContainerComponent;
        [DataMember(Name = "videoComponent")]
        public List<VideoComponentType> VideoComponent;
        [DataMember(Name = "audioComponent")]
        public List<AudioComponentType> AudioComponent;
    }

    /// <summary>
    /// Base for every component kind; ContainerComponent adds nothing to it, so a container carries
    /// only an id, files and metadata.
    /// </summary>
    [DataContract]
    public class ComponentType : DocumentBase
    {
        [DataMember(Name = "id")]
        public String Id;
        [DataMember(Name = "file")]
        public List<FileType> File;
        [DataMember(Name = "metadata", IsRequired = false)]
        public List<KeyValuePair> Metadata;
    }


    [DataContract]
    [System.CLSCompliant(false)]
    public class MediaComponentType : ComponentType
    {
        [DataMember(Name="codec")]
        public String Codec;
        [DataMember(Name = "timeBase")]
        public TimeBaseType TimeBase;
        [DataMember(Name = "itemTrack")]
        public string ItemTrack;
        [DataMember(Name="essenceStreamId")]
        public UInt16 EssenceStreamId;
        [DataMember(Name = "interval")]
        public TimeIntervalType Interval;
        /// <summary>
        /// A missing bitrate leaves 0, which cannot be told apart from a reported bitrate of zero.
        /// </summary>
        [DataMember(Name = "bitrate", IsRequired = false)]
        public UInt32 Bitrate;
        [DataMember(Name = "numberOfPackets")]
        public Int64 NumberOfPackets;
        [DataMember(Name="pid")]
        public int Pid;
        [DataMember(Name = "duration")]
        public TimeCodeType Duration;
        [DataMember(Name = "profile")]
        public int Profile;
        [DataMember(Name = "level")]
        public int Level;
        [DataMember(Name = "startTimestamp")]
        public TimeCodeType StartTimestamp;
    }


    [DataContract]
    public class TimeIntervalType
    {
        [DataMember(Name = "start")]
        public TimeCodeType Start;
        [DataMember(Name = "end")]
        public TimeCodeType End;
    }

    /// <summary>
    /// A position or length given as a sample count in its own time base; nothing here converts it
    /// to seconds, so readers need both parts.
    /// </summary>
    [DataContract]
    public class TimeCodeType
    {
        [DataMember(Name = "samples")]
        public Int64 Samples;
        [DataMember(Name = "timeBase")]
        public TimeBaseType TimeBase;
    }


    /// <summary>
    /// Adds no members to RationalType, so a time base is just a numerator and denominator pair;
    /// the video frame rates reuse the same type.
    /// </summary>
    [DataContract]
    public class TimeBaseType : RationalType
    {
    }

    [DataContract]
    public class RationalType
    {
        [DataMember(Name = "numerator")]
        public int Numerator;
        [DataMember(Name = "denominator")]
        public int Denominator;
    }



    [DataContract]
    [System.CLSCompliant(false)]
    public class AudioComponentType : MediaComponentType
    {
        [DataMember(Name="channelCount")]
        public UInt16 ChannelCount;
        [DataMember(Name = "channelLayout")]
        public Int64 ChannelLayout;
        [DataMember(Name = "sampleFormat")]
        public String SampleFormat;
        [DataMember(Name = "frameSize")]
        public UInt32 FrameSize;
        [DataMember(Name = "blockAlign")]
        public UInt32 BlockAlign;
        [DataMember(Name="mediaInfo")]
        public AudioMediaInfoType MediaInfo;
    }

    [DataContract]
    public class AudioMediaInfoType : BaseMediaInfoType
    {
    }

    [DataContract]
    public class BaseMediaInfoType
    {
        /// <summary>
        /// Unlike most keys here these start with a capital letter; the DataMember names give the
        /// data's keys verbatim, so renaming the field is harmless but changing the Name is not.
        /// </summary>
        [DataMember(Name="Bit_rate_mode")]
        public String BitRateMode;
        [DataMember(Name="Source")]
        public String Source;
        [DataMember(Name = "property")]
        public List<KeyValuePair> Property;
    }

    /// <summary>
    /// Width and height are unsigned 32-bit values, so they cannot be negative.
    /// </summary>
    [DataContract]
    [System.CLSCompliant(false)]
    public class ResolutionType
    {
        [DataMember(Name = "width")]
        public UInt32 Width;
        [DataMember(Name = "height")]
        public UInt32 Height;
    }

    [DataContract]
    [System.CLSCompliant(false)]
    public class AspectRatioType
    {
        [DataMember(Name = "horizontal")]
        public UInt32 Horizontal;
        [DataMember(Name = "vertical")]
        public UInt32 Vertical;
    }

    [DataContract]
    public class TypeValueType
    {
        [DataMember(Name = "type")]
        public String Type;
        [DataMember(Name = "value")]
        public String Value;

    }

    [DataContract]
    [System.CLSCompliant(false)]
    public class VideoComponentType : MediaComponentType
    {
        [DataMember(Name = "videoStandard")]
        public TypeValueType VideoStandard;
        [DataMember(Name = "resolution")]
        public ResolutionType Resolution;
        [DataMember(Name = "pixelFormat")]
        public String PixelFormat;
        /// <summary>
        /// The key MaxBFrames is capitalised, unlike its neighbours; keep the Name exactly as
        /// written.
        /// </summary>
        [DataMember(Name = "MaxBFrames")]
        public UInt16 MaxBFrames;
        [DataMember(Name = "pixelAspectRatio")]
        public AspectRatioType PixelAspectRatio;
        [DataMember(Name = "fieldOrder")]
        public String FieldOrder;
        [DataMember(Name = "codecTimeBase")]
        public TimeBaseType CodecTimeBase;
        [DataMember(Name = "averageFrameRate")]
        public TimeBaseType AverageFrameRate;
        [DataMember(Name = "realBaseFrameRate")]
        public TimeBaseType RealBaseFrameRate;
    }

    [DataContract]
    public class ContainerComponent : ComponentType
    {
    }


    /// <summary>
    /// One stored file of a component; Uri is a list, so a single file can be reachable through
    /// several URIs, and Size is a 64-bit count.
    /// </summary>
    [DataContract]
    public class FileType : DocumentBase
    {
        [DataMember(Name = "id")]
        public String Id;
        [DataMember(Name = "path")]
        public String Path;
        [DataMember(Name = "uri")]
        public List<string> Uri;
        [DataMember(Name = "size")]
        public Int64 Size;
        [DataMember(Name = "state")]
        public String State;
        [DataMember(Name = "storage")]
        public String Storage;
        [DataMember(Name = "timestamp")]
        public DateTime TimeStamp;
    }
}
