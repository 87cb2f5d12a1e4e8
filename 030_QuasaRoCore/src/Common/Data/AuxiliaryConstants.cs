/*
 * String constants used as property names and values for operation progress and media track
 * metadata.
 */
namespace QuasaRo.Core.Common.Data
{
    public class AuxiliaryConstants
    {
        public const string OperationPropertyName = "operation";
        public const string MessagePropertyName = "message";
        public const string ProgressPropertyName = "progress";

        public const string SrcLangPropertyName = "srclang";
        public const string KindPropertyName = "kind";
        public const string LabelPropertyName = "label";
        public const string DisabledPropertyName = "disabled";

        /// <summary>
        /// The operation name and the track kind have the same string value, but they are separate
        /// constants because they go into separate fields.
        /// </summary>
        public const string OperationSpeechToText = "speechToText";
        public const string KindSpeechToTextTrack = "speechToText";

        public const string KindCaptionsTrack = "captions";
        public const string KindSubtitlesTrack = "subtitles";
        public const string KindDescriptionsTrack = "descriptions";
    }
}
