/*
 * Two enums naming query operations. The first, internal to the assembly, lists recognised LINQ
 * and client-specific extension methods. The second is a public set of query mappings.
 */
using System;
using QuasaRo.Client.Descriptors.Effects;
using QuasaRo.Common.Data;

namespace QuasaRo.Client.Query.Parser
{
    /// <summary>
    /// No member has an explicit value, so each one's number is its position counting from 0, and
    /// inserting or reordering members changes those numbers.
    /// </summary>
    internal enum EnumerableExtensionMethod
    {
        Where,
        Where2,
        OrderBy,
        OrderByDescending,
        Take,
        Skip,
        Unknown,
        Include,
        SearchFor,
        WhereCustom,
        FirstOrDefault,
        Single,
        SingleWithPredicate,        
        First,
        FirstWithPredicate,
        FirstOrDefaultWithPredicate,
        SingleOrDefault,
        SingleOrDefaultWithPredicate,
        Resize,
        UseFormat,
        Crop,
        ApplyEffects,
        SetItems,
        IgnoreClientCache,
        UsedOn,
        InCollection,
        InAgreement,
        InConsentUserAgreement,
        WithConsentUserAgreement,
        InConsentUser,
        DisableHtml,
        IsPublished,
    }
    
    public enum IvQueryMapping
    {
        Include,
        Equals,
        Contains,
        ContainsAll,
        SearchFor,
        WhereCustom,
        OrderBy,
        OrderByDescending,
        Resize,
        UseFormat,
        Crop,
        ApplyEffects,
        SetItems,
        IgnoreClientCache,
        UsedOn,
        InCollection,
        InAgreement,
        InConsentUserAgreement,
        WithConsentUserAgreement,
        DisableHtml,
        IsPublished,
        /// <summary>
        /// InConsentUser sits at a different position here than in EnumerableExtensionMethod, so
        /// the two enums cannot be converted by casting their numbers.
        /// </summary>
        InConsentUser,
    }
}
