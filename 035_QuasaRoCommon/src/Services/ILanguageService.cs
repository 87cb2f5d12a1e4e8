/*
 * Language operations: list all, create from a language code, and delete by numeric id.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    public interface ILanguageService : IService
    {
        IList<Language> GetAllLanguages();
        Language Create(string languageCode);
        void Delete(int id);
    }
}
