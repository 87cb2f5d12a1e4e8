/*
 * Reads a WebResponse body as text, either blocking or asynchronously, and can parse it as JSON.
 * Both readers dispose the stream and return null when the response has none. StreamReader decodes
 * as UTF-8 unless a byte order mark says otherwise.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace QuasaRo.Common.Lib.Web
{
	public static class WebResponseExtensions
	{
		public static string ReadAllContentAsString(this WebResponse response)
		{
			using (Stream responseStream = response.GetResponseStream())
			{
				if (responseStream == null)
					return null;

				using (StreamReader reader = new StreamReader(responseStream))
				{
					return reader.ReadToEnd();
				}
			}
		}


		public static async Task<string> ReadAllContentAsStringAsync(this WebResponse response)
		{
			using (Stream responseStream = response.GetResponseStream())
			{
				if (responseStream == null)
					return null;

				using (StreamReader reader = new StreamReader(responseStream))
				{
					return await reader.ReadToEndAsync();
				}
			}
		}


		public static async Task<JToken> ReadAllContentAsJsonAsync(this WebResponse response)
		{
			string res = await response.ReadAllContentAsStringAsync();
			// An empty or missing body gives null instead of a parse error. Malformed JSON still
			// throws from JToken.Parse.
			return string.IsNullOrEmpty(res) ? null : JToken.Parse(res);
		}
	}
}
