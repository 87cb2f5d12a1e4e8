/*
 * Player data: the HTML5 video sources that LantavanPlayContent serializes as JSON.
 */
using QuasaRo.Common.Html;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayData
	{
		public Html5VideoSource[] Sources { get; set; }
	}
}
