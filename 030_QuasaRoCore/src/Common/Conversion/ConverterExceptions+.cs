/*
 * Specialised temporary conversion exceptions: one reports how far a conversion got, and the other
 * signals a reached limit and can point to further information.
 */
namespace QuasaRo.Core.Common.Conversion
{
    public class TemporaryProgressConversionException : TemporaryConversionException
    {
        public double Progress { get; set; }

        public TemporaryProgressConversionException(string message, double progress)
            : base(message)
        {
            Progress = progress;
        }

        public override string ToString()
        {
            // Progress is a fraction, so 0.256 is shown as "26 %".
            return $"{nameof(TemporaryConversionException)} {Message} ({Progress*100:0} %)";
        }
    }

    public class ConversionLimitReachedException : TemporaryConversionException
    {
        public string MoreInformationUrl { get; set; }

        public ConversionLimitReachedException(string message) : base(message)
        {
            // Overrides the inherited default RetryAfter of 5.
            RetryAfter = -1;
        }
    }
}
