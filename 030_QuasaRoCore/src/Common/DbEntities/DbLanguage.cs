/*
 * Stores a language code under an integer id and converts it to the domain Language, whose Id
 * takes the value of LanguageId.
 */
using System;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbLanguage
    {
        public int LanguageId { get; set; }
        public string LanguageCode { get; set; }

        public Language ToLanguage()
        {
            return new Language
            {
                LanguageCode = LanguageCode,
                Id = LanguageId
            };
        }
    }
}
