using System;
using System.Linq;
using System.Text;

namespace QuasaRo.UI.Mvc.Lib.Web.Http
{
    public static class HttpUtility
    {
        /// <summary>
        /// A Content-Disposition value (RFC 6266): "attachment" or "inline", the file name as a
        /// quoted ASCII fallback and, when it has other characters, as UTF-8 in filename*.
        /// </summary>
        public static string GenerateContentDispositionValue(bool attachment, string fileName)
        {
            var value = new StringBuilder(attachment ? "attachment" : "inline");
            if (string.IsNullOrEmpty(fileName))
            {
                return value.ToString();
            }

            string asciiName = new string(fileName.Select(c => c < 32 || c > 126 || c == '"' || c == '\\' ? '_' : c).ToArray());
            value.Append("; filename=\"").Append(asciiName).Append('"');
            if (asciiName != fileName)
            {
                value.Append("; filename*=UTF-8''").Append(Uri.EscapeDataString(fileName));
            }
            return value.ToString();
        }
    }
}
