using QuasaRo.Core.Lantavan.Play;

namespace Lantavan.Plus.Play.Common.Data
{
    /// <summary>
    /// The client account's tier and its hours of video uploaded and encoded, against the hours the
    /// tier allows.
    /// </summary>
    public class LantavanPlayUsage
    {
        public VideoServiceTier Tier { get; set; }
        public double TotalEncodedHours { get; set; }
        public double TotalUploadedHours { get; set; }
        public double MaxHours { get; set; }
    }
}
