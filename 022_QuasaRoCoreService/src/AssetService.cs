/*
 * Runs asset search and suggestion queries against the active search index after checking that
 * search is enabled and limiting non-administrators to vaults they can view. PostProcessData.Parse
 * runs first and rewrites the request in place: "category" facets become "categoryId", and the
 * pseudo-fields access and symbols are stripped from Select and recorded as flags. For
 * non-administrators the user's vault roles are loaded and ANDed onto the filter as a vaultId
 * clause, and a user with no viewable vaults gets an empty response without any query. Search
 * results then pass through SearchResponseHelper with the parsed flags, while suggestions are
 * reduced to their search text.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    class AssetService : ServiceBase, IAssetService
    {
        #region Private

        /// <summary>
        /// Resolved from the container on every access rather than stored.
        /// </summary>
        private IAssetSearchEngine AssetSearchEngine => IVObjectFactory.GetInstance<IAssetSearchEngine>();

        /// <summary>
        /// Counts parentheses outside single-quoted text; each quote toggles in-string mode, so a
        /// doubled quote toggles back. E.g. "(a eq ')')" gives true because the inner ")" is
        /// quoted, "a)(" fails at the first ")", and an unclosed quote fails at the end.
        /// </summary>
        private static bool HasBalancedParentheses(string filter)
        {
            var depth = 0;
            var inString = false;
            foreach (var ch in filter)
            {
                if (ch == '\'')
                {
                    inString = !inString;
                }
                else if (!inString)
                {
                    if (ch == '(') depth++;
                    else if (ch == ')' && --depth < 0) return false;
                }
            }
            return depth == 0 && !inString;
        }

        #endregion

        public virtual bool SearchEnabled()
        {
            // Search counts as enabled only when the engine reports Enabled, an active index
            // exists, and SearchDisabled is not true; a null SearchDisabled counts as enabled.
            if (AssetSearchEngine?.Enabled ?? false)
            {
                if (DbApplicationSettingsHelper.SearchIndexStatus?.ActiveIndex != null)
                {
                    return DbApplicationSettingsHelper.SearchIndexStatus?.SearchDisabled != true;
                }
            }

            return false;
        }

        private void EnsureSearchEnabled()
        {
            if (!SearchEnabled())
            {
                throw new QuasaRoCoreException("QuasaRo Search is not enabled. Missing connection string 'Search' in web.config");
            }
        }

        public AssetService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual async Task<ODataResponse<Asset>> SearchAsync(AssetsSearchRequest request)
        {
            EnsureSearchEnabled();

            // Skip must lie in 0..100000 and Top must not be negative; a Top above 1000 is capped
            // at 1000 and a missing Top becomes 50.
            if (request.Skip > 100000) throw new ArgumentException("Cannot request skip greater than 100000", nameof(request.Skip));
            if (request.Skip < 0) throw new ArgumentException("Cannot request skip less than 0", nameof(request.Skip));
            if (request.Top < 0) throw new ArgumentException("Cannot request top less than 0", nameof(request.Top));

            if (request.Top > 1000) request.Top = 1000;
            if (request.Top == null) request.Top = 50;

            // Must run before the vault filter is added and before the search call, because it
            // rewrites Facet and Select on the request.
            var data = PostProcessData.Parse(request);

            // Administrators skip the vault restriction, so VaultsForUser stays unset for them.
            if (!GlobalRoleIdentityService.IsUserInRole(GlobalRoles.Administrator))
            {
                data.VaultsForUser = VaultService.GetVaultRolesForUser(CurrentUser, VaultRoles.View);
                if (!data.VaultsForUser.Any())
                {
                    return new ODataResponse<Asset>
                    {
                        Count = 0
                    };
                }

                // The user filter is wrapped in parentheses below; unbalanced input could close
                // that wrapper early and change how the vault clause combines, so it is rejected.
                if (!String.IsNullOrWhiteSpace(request.Filter) && !HasBalancedParentheses(request.Filter))
                    throw new ArgumentException("Invalid filter", nameof(request.Filter));

                // E.g. vaults 3 and 7 with filter "x" give "(x) and (vaultId eq 3 or vaultId eq
                // 7)"; with no filter, only the vault clause is used.
                var filters = data.VaultsForUser.Keys.Select(v => $"vaultId eq {v}").Join(" or ");
                request.Filter = String.IsNullOrWhiteSpace(request.Filter) ? filters : $"({request.Filter}) and ({filters})";
            }

            var response = await AssetSearchEngine.SearchAsync(DbApplicationSettingsHelper.SearchIndexStatus.ActiveIndex, request);

            // Post-processing uses the flags and vault roles gathered by Parse and the access
            // check above.
            var hlp = new SearchResponseHelper(MediaContentService, AgreementRepository, MetadataDefinitionService, SearchService, request, ApplicationInstance);
            return hlp.ProcessSearchResponse(response, data);
        }

        public virtual async Task<ODataResponse<Suggestion>> SuggestAsync(AssetsSearchRequest request)
        {
            EnsureSearchEnabled();

            // Select and Top are fixed for suggestions; Parse then leaves Select as
            // "suggestionData" because it names neither access nor symbols.
            request.Select = "suggestionData";
            request.Top = 10;

            var data = PostProcessData.Parse(request);

            if (!GlobalRoleIdentityService.IsUserInRole(GlobalRoles.Administrator))
            {
                data.VaultsForUser = VaultService.GetVaultRolesForUser(CurrentUser, VaultRoles.View);
                if (!data.VaultsForUser.Any())
                {
                    return new ODataResponse<Suggestion>
                    {
                        Count = 0
                    };
                }

                if (!String.IsNullOrWhiteSpace(request.Filter) && !HasBalancedParentheses(request.Filter))
                    throw new ArgumentException("Invalid filter", nameof(request.Filter));

                var filters = data.VaultsForUser.Keys.Select(v => $"vaultId eq {v}").Join(" or ");
                request.Filter = String.IsNullOrWhiteSpace(request.Filter) ? filters : $"({request.Filter}) and ({filters})";
            }

            var suggestions = await AssetSearchEngine.SuggestAsync(DbApplicationSettingsHelper.SearchIndexStatus.ActiveIndex, request);

            // Only SearchText is kept from each suggestion; Value stays null when the engine
            // returns none.
            var res = new ODataResponse<Suggestion>
            {
                Count = suggestions.Count,
                Value = suggestions.Value?.Select(v => new Suggestion()
                {
                    SearchText = v.SearchText
                }).ToList()
            };
            return res;
        }
    }

    /// <summary>
    /// Carries what Parse found in the request over to response post-processing: whether access and
    /// symbols were requested, whether a category facet was used, and the caller's vault roles.
    /// </summary>
    class PostProcessData
    {
        public bool SelectAccess { get; set; }
        public bool FacetCategory { get; set; }
        public bool SelectSymbols { get; set; }
        public System.Collections.Generic.IDictionary<int, VaultRoles> VaultsForUser { get; set; }

        internal static PostProcessData Parse(AssetsSearchRequest request)
        {
            var postProcess = new PostProcessData();

            if (request.Facet?.Length > 0)
            {
                for (int i = 0; i < request.Facet.Length; i++)
                {
                    // The first group takes everything before the first comma and the second takes
                    // the rest, including that comma; e.g. "category,count:5" becomes
                    // "categoryId,count:5". An empty facet, or one starting with a comma, does not
                    // match and is left alone.
                    var m = Regex.Match(request.Facet[i], @"^([^,]+)(.*)$");
                    if (m.Success)
                    {
                        var primary = m.Groups[1].Value;
                        var rest = m.Groups[2].Value;

                        if (String.Equals(primary, "category", StringComparison.CurrentCultureIgnoreCase))
                        {
                            postProcess.FacetCategory = true;
                            request.Facet[i] = "categoryId" + rest;
                        }
                    }
                }
            }

            // An empty Select or "*" means every field, so both pseudo-fields are flagged and
            // Select is left unchanged.
            if (String.IsNullOrWhiteSpace(request.Select) || request.Select == "*")
            {
                postProcess.SelectAccess = true;
                postProcess.SelectSymbols = true;
            }
            else
            {
                var selectString = request.Select;
                if (Regex.IsMatch(selectString, @"\baccess\b", RegexOptions.IgnoreCase))
                {
                    postProcess.SelectAccess = true;
                    // The trailing comma is removed along with the word; e.g.
                    // "name,access,symbols" becomes "name,symbols", then "name," after the symbols
                    // step, and "name" after trimming.
                    selectString = Regex.Replace(selectString, @"\baccess\b,?", "", RegexOptions.IgnoreCase);
                }
                if (Regex.IsMatch(selectString, @"\bsymbols\b", RegexOptions.IgnoreCase))
                {
                    postProcess.SelectSymbols = true;
                    selectString = Regex.Replace(selectString, @"\bsymbols\b,?", "", RegexOptions.IgnoreCase);
                }

                selectString = selectString.Trim(',');
                // If only pseudo-fields were selected, such as "access", the engine is asked for
                // "id" instead of an empty select.
                if (String.IsNullOrWhiteSpace(selectString)) selectString = "id";

                request.Select = selectString;
            }
            return postProcess;
        }
    }
}
