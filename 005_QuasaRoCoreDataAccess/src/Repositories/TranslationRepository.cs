/*
 * Reads and writes translation strings keyed by key and language. Both parts are lowercased first,
 * so "Title"/"EN" and "title"/"en" address the same row. SetAsync inserts or updates the row,
 * saves it, and then announces the change on the cache event hub.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Data.Entity;
using System.Threading.Tasks;
using QuasaRo.Core.Common;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class TranslationRepository : IvRepositoryBase, ITranslationRepository
    {
        public virtual async Task<string> GetAsync(string key, string lang)
        {
            key = key.ToLowerInvariant();
            lang = lang.ToLowerInvariant();
            using (var ctx = CreateContext())
            {
                // FindAsync takes the composite key values in the entity's key order, here key
                // then language.
                var existing = await ctx.Translations.FindAsync(key, lang);
                if (existing == null) return null;
                return existing.Value;
            }
        }

        public virtual async Task SetAsync(string key, string lang, string value)
        {
            key = key.ToLowerInvariant();
            lang = lang.ToLowerInvariant();
            using (var ctx = CreateContext())
            {
                var existing = await ctx.Translations.FindAsync(key, lang);
                if (existing != null)
                {
                    existing.Value = value;
                }
                else
                {
                    existing = new DbTranslation { Key = key, Lang = lang, Value = value };
                    ctx.Translations.Add(existing);
                }

                await ctx.SaveChangesAsync();
                // The notification comes only after the save completes, so listeners that reload
                // see the new value. The event key uses the lowercased pair.
                CacheEventHub.Instance.Notify(this, CacheEventType.TranslationModified, new TranslationModifiedKey(key, lang));
            }
        }
    }
}
