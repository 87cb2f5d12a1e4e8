/*
 * Language entry with a code and an integer Id; the copy constructor copies both values.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class Language : IItem<int>
    {
        public string LanguageCode { get; set; }

        public int Id { get; set; }

        public Language()
        {

        }

        public Language(Language language)
        {
            LanguageCode = language.LanguageCode;
            Id = language.Id;
        }
    }
}
