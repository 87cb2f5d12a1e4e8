/*
 * Internal extension of ILanguageService that also returns the database entity for a language
 * code.
 */
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    internal interface IInnerLanguageService : ILanguageService, IServiceBase
    {
        DbLanguage GetDbLanguage(string languageCode);
    }
}
