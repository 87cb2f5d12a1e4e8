using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuasaRo.Core.FfProbe.Model
{
    /// <summary>The part of ffprobe's JSON output (-show_streams -show_format) that is read.</summary>
    public class VideoInfo
    {
        [JsonProperty("streams")]
        public List<Stream> Streams { get; set; }

        [JsonProperty("format")]
        public Format Format { get; set; }
    }

    public class Stream
    {
        /// <summary>"video", "audio", ...</summary>
        [JsonProperty("codec_type")]
        public string CodecType { get; set; }

        /// <summary>Bits per second, as ffprobe writes it (a string, absent for some codecs).</summary>
        [JsonProperty("bit_rate")]
        public string BitRate { get; set; }

        [JsonProperty("channels")]
        public int? Channels { get; set; }

        [JsonProperty("sample_rate")]
        public string SampleRate { get; set; }

        [JsonProperty("width")]
        public int Width { get; set; }

        [JsonProperty("height")]
        public int Height { get; set; }

        [JsonProperty("tags")]
        public StreamTags Tags { get; set; }
    }

    public class StreamTags
    {
        /// <summary>Rotation in degrees from the container's "rotate" tag.</summary>
        [JsonProperty("rotate")]
        public int Rotate { get; set; }
    }

    public class Format
    {
        /// <summary>Duration in seconds.</summary>
        [JsonProperty("duration")]
        public double Duration { get; set; }
    }
}
