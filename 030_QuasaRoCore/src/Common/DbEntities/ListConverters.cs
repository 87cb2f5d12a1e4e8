using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Common.DbEntities
{
    public static class ListConverters
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ListConverters));

        /// <summary>
        /// Each converter returns null for a null list rather than an empty one. This overload
        /// passes false for both ToVault arguments.
        /// </summary>
        public static List<Vault> ToVaultList(this IList<DbVault> list)
        {
            if (list == null)
            {
                return null;
            }

            return list.Select(dbVault => dbVault.ToVault(false, false)).ToList();
        }

        public static List<Language> ToLanguageList(this IList<DbLanguage> list)
        {
            if (list == null)
            {
                return null;
            }

            return list.Select(dbLanguage => dbLanguage.ToLanguage()).ToList();
        }

        /// <summary>
        /// parentId is the path of ancestor ids leading to these categories. A category whose id is
        /// already on that path is logged and dropped, so a cycle stops here instead of recursing
        /// forever. The path goes on to ToCategory.
        /// </summary>
        public static List<Category> ToCategoryList(this IList<DbCategory> list, int[] parentId = null)
        {
            if (list == null)
            {
                return null;
            }

            return list.Where(
                c =>
                {
                    if (parentId == null)
                    {
                        return true;
                    }

                    // A null path keeps every category. Otherwise only ids that are not on the
                    // path are kept.
                    if (!parentId.Contains(c.CategoryId))
                    {
                        return true;
                    }

                    // Reached only when Contains found a match, so the path is not empty and
                    // Aggregate has items to join. For path [1, 4] with category 1, the logged
                    // path is "1>4".
                    Log.Warn($"Recursive category loop found. Category {c.CategoryId} found as child to path {parentId.Select(i => i.ToString()).Aggregate((a, b) => a + ">" + b)}");
                    return false;
                }
                )
                .Select(i => i.ToCategory(parentId)).ToList();
        }

        public static List<MediaItem> ToMediaItemList(this IEnumerable<DbMediaItem> enu)
        {
            if (enu == null)
            {
                return null;
            }

            return enu.Select(i => i.ToMediaItem(false)).ToList();
        }

        public static List<MetadataDefinition> ToMetadataDefinitionList(this IList<DbMetadataDefinition> list)
        {
            if (list == null)
            {
                return null;
            }

            return list.Select(x => x.ToMetadataDefinition()).ToList();
        }

        /// <summary>
        /// Same name as the vault overload above; the element type of the list picks which one
        /// runs.
        /// </summary>
        public static List<VaultAccess> ToVaultList(this IList<DbVaultAccess> list)
        {
            if (list == null)
            {
                return null;
            }

            return list.Select(x => x.ToVaultAccess()).ToList();
        }
    }
}
