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
        /// appSettings key of the verification endpoint; the public reCAPTCHA endpoint when unset.
        /// </summary>
        public const string VerifyUrlKey = "iv:recaptchaVerifyUrl";

        private const string DefaultVerifyUrl = "https://www.google.com/recaptcha/api/siteverify";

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
            string url = ConfigurationManager.AppSettings[VerifyUrlKey] ?? DefaultVerifyUrl;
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
