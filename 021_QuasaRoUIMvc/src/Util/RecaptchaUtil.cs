using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using Newtonsoft.Json.Linq;

namespace QuasaRo.UI.Mvc.Util
{
    public static class RecaptchaUtil
    {
        /// <summary>
        /// appSettings key of the reCAPTCHA service's address (its widget script api.js and its api/siteverify);
        /// the public service when unset.
        /// </summary>
        public const string UrlKey = "iv:recaptchaUrl";

        public static string ServiceUrl => ConfigurationManager.AppSettings[UrlKey] ?? "https://www.google.com/recaptcha/";

        private static readonly HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Asks the reCAPTCHA service whether the form's "g-recaptcha-response" is valid, with the
        /// instance's secret key and the client's address. A missing response is invalid.
        /// </summary>
        public static async Task<bool> ValidateAsync(HttpRequestBase request)
        {
            string response = request.Form["g-recaptcha-response"];
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }

            string secret = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>().RecaptchaSecretString;
            string url = ServiceUrl + "api/siteverify";
            var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "secret", secret },
                { "response", response },
                { "remoteip", request.UserHostAddress }
            });
            using (var result = await HttpClient.PostAsync(url, content))
            {
                if (!result.IsSuccessStatusCode)
                {
                    return false;
                }
                var json = JObject.Parse(await result.Content.ReadAsStringAsync());
                return json.Value<bool?>("success") == true;
            }
        }
    }
}
