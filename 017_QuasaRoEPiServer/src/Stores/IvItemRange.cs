using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace QuasaRo.EPiServer.Stores
{
    /// <summary>
    /// The item range of a dojo REST store request: read from the "Range: items=start-end" request header and
    /// answered in the "Content-Range: items start-end/total" response header. Ends are inclusive.
    /// </summary>
    public class IvItemRange
    {
        private static readonly Regex RangePattern = new Regex(@"items=(\d*)-(\d*)", RegexOptions.IgnoreCase);

        public int? Start { get; set; }
        public int? End { get; set; }
        public int? Total { get; set; }

        /// <summary>The range the request asks for; an empty range when it sends no Range (or X-Range) header.</summary>
        public static IvItemRange ReadHeaderFrom(HttpRequestBase request)
        {
            var range = new IvItemRange();
            var header = request.Headers["Range"] ?? request.Headers["X-Range"];
            if (string.IsNullOrEmpty(header))
                return range;
            var match = RangePattern.Match(header);
            if (!match.Success)
                return range;
            if (match.Groups[1].Value.Length > 0)
                range.Start = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            if (match.Groups[2].Value.Length > 0)
                range.End = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            return range;
        }

        public void AddHeaderTo(HttpResponseBase response)
        {
            response.AddHeader("Content-Range", ToString());
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "items {0}-{1}/{2}", Start.GetValueOrDefault(), End.GetValueOrDefault(), Total.GetValueOrDefault());
        }
    }
}
