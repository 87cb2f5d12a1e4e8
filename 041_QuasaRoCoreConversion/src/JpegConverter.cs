/*
 * Configures the base image converter to encode JPEG at a quality fixed at construction, 90 by
 * default.
 */
using System;
using System.Drawing.Imaging;

namespace QuasaRo.Core.Conversion
{
	public class JpegConverter : ImageConverter
	{
		public JpegConverter(long quality = 90)
		{
			// Both 0 and 100 are accepted; anything outside throws before any encoder state is
			// set.
			if (quality < 0 || quality > 100)
			{
				throw new ArgumentOutOfRangeException("quality", "Quality must be a value between 0 and 100");
			}
			ImageCodecInfo = GetEncoder(ImageFormat.Jpeg);
			// The parameterless EncoderParameters holds exactly one slot, which the quality
			// parameter fills.
			var encoderParameters = new EncoderParameters();
			var encoderParameter = new EncoderParameter(Encoder.Quality, quality);
			encoderParameters.Param[0] = encoderParameter;
			EncoderParameters = encoderParameters;
		}
	}
}
