/*
 * Implements the language service on the client by forwarding each call to the inherited Post
 * helper, using an operation name and the call's argument, if any, as the payload.
 */
using System.Collections.Generic;
using QuasaRo.Common.Services;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Authentication;

namespace QuasaRo.Client.Rest
{
    internal class LanguageServiceClientProxy : ServiceClientProxyBase, ILanguageService
    {
        public LanguageServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<Language> GetAllLanguages()
        {
            return Post<IList<Language>>("GetAllLanguages");
        }

        public Language Create(string languageCode)
        {
            // The bare language code string is the whole payload, not wrapped in an object, and
            // the created Language is Post's typed result.
            return Post<Language>("Create", languageCode);
        }

        public void Delete(int id)
        {
            Post("Delete", id);
        }
    }
}
