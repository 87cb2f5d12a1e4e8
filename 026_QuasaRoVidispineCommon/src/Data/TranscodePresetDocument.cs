/*
 * Describes a transcode preset as data: a name, a description and an output format, plus separate
 * audio and video settings. Each of those has a codec, an integer bitrate and a list of presets.
 * Audio also lists channel and stream numbers and has a no-audio flag; video adds scaling and
 * profiles.
 */
using QuasaRo.Vidispine.Common;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuasaRo.Vidispine.Common.Data
{
    [DataContract]
    public class TranscodePresetDocument : DocumentBase
    {
        [DataMember(Name = "description")]
        public String Description;
        [DataMember(Name = "name")]
        public String Name;
        [DataMember(Name = "format")]
        public String Format;
        [DataMember(Name = "audio", IsRequired = false)]
        public AudioTranscodePreset Audio;
        [DataMember(Name = "video")]
        public VideoTranscodePreset Video;
        /// <summary>
        /// Held as text; nothing here checks its timecode format.
        /// </summary>
        [DataMember(Name = "startTimeCode", IsRequired = false)]
        public String StartTimeCode;
        [DataMember(Name = "script", IsRequired = false)]
        public String Script;
    }
    
    public class AudioTranscodePreset
    {
        [DataMember(Name = "codec")]
        public String Codec;
        [DataMember(Name = "bitrate")]
        public int Bitrate;
        [DataMember(Name = "channel")]
        public List<int> Channel;
        [DataMember(Name = "stream")]
        public List<int> Stream;
        [DataMember(Name = "preset")]
        public List<String> Preset;
        /// <summary>
        /// A missing noAudio reads as false, so its absence is treated the same as an explicit
        /// false.
        /// </summary>
        [DataMember(Name = "noAudio", IsRequired = false)]
        public Boolean NoAudio;
    }

    public class VideoTranscodePreset
    {
        [DataMember(Name = "codec")]
        public String Codec;
        [DataMember(Name = "bitrate")]
        public int Bitrate;
        [DataMember(Name = "scaling")]
        public Scaling Scaling;
        [DataMember(Name = "preset")]
        public List<String> Preset;
        [DataMember(Name = "profile")]
        public List<String> Profile;
    }
}
