/*
 * Reads and writes the languages table directly, opening a context per call. Language codes are
 * stored lower-cased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class LanguageRepository : IvRepositoryBase, ILanguageRepository
    {
        public virtual IList<DbLanguage> GetAll()
        {
            using (var ctx = CreateContext())
            {
                return ctx.Languages.ToList();
            }
        }

        public virtual void Create(DbLanguage language)
        {
            // Normalises the code before insert; a null code throws here.
            language.LanguageCode = language.LanguageCode.ToLower();
            using (var ctx = CreateContext())
            {
                ctx.Languages.Add(language);
                ctx.SaveChanges();
            }
        }

        public virtual DbLanguage Get(int languageId)
        {
            using (var ctx = CreateContext())
            {
                // Find looks up by primary key.
                return ctx.Languages.Find(languageId);
            }
        }

        public virtual DbLanguage Get(string languageCode)
        {
            using (var ctx = CreateContext())
            {
                return ctx.Languages.FirstOrDefault(l => l.LanguageCode.Equals(languageCode, StringComparison.CurrentCultureIgnoreCase));
            }
        }

        public virtual void Delete(int id)
        {
            using (var ctx = CreateContext())
            {
                var item = ctx.Languages.Find(id);
                // An unknown id is ignored and nothing is saved.
                if (item != null)
                {
                    ctx.Languages.Remove(item);
                    ctx.SaveChanges();
                }
            }
        }
    }
}
