/*
 * Looks up metadata values in a list by definition id and language, and converts collections of
 * database entities into data objects.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities;

public static class ListExtensions
{
    /// <summary>
    /// Returns the first entry matching both ids, or null if none. A null languageId matches only
    /// entries whose language is also null.
    /// </summary>
    public static DbMetadata GetMetadata(this IList<DbMetadata> metadata, int metadataDefinitionId, int? languageId)
    {
        return metadata
            .Where(m => m.MetadataDefinitionId == metadataDefinitionId && m.LanguageId == languageId)
            .FirstOrDefault();
    }

    public static object GetMetadataValue(this IList<DbMetadata> metadata, int metadataDefinitionId, int? languageId)
    {
        var m = metadata.GetMetadata(metadataDefinitionId, languageId);

        return m?.Value;
    }

    /// <summary>
    /// Returns defaultValue when no entry matches or its value is null. Otherwise it casts, which
    /// throws InvalidCastException if the stored value is not a T.
    /// </summary>
    public static T GetMetadataValue<T>(this IList<DbMetadata> metadata, int metadataDefinitionId, int? languageId, T defaultValue)
    {
        var value = metadata.GetMetadataValue(metadataDefinitionId, languageId);

        return value == null ? defaultValue : (T)value;
    }

    /// <summary>
    /// These overloads pass on the definition's id, so a null definition throws
    /// NullReferenceException.
    /// </summary>
    public static DbMetadata GetMetadata(this IList<DbMetadata> metadata, DbMetadataDefinition metadataDefinition, int? languageId)
    {
        return metadata.GetMetadata(metadataDefinition.MetadataDefinitionId, languageId);
    }

    public static object GetMetadataValue(this IList<DbMetadata> metadata, DbMetadataDefinition metadataDefinition, int? languageId)
    {
        return metadata.GetMetadataValue(metadataDefinition.MetadataDefinitionId, languageId);
    }

    public static T GetMetadataValue<T>(this IList<DbMetadata> metadata, DbMetadataDefinition metadataDefinition, int? languageId, T defaultValue)
    {
        return metadata.GetMetadataValue(metadataDefinition.MetadataDefinitionId, languageId, defaultValue);
    }


    /// <summary>
    /// Passes null as the parent path, so ToCategory starts with no ancestors.
    /// </summary>
    public static List<Category> ToCategoryList(this ICollection<DbCategory> list)
    {
        return list.Select(dbCategory => dbCategory.ToCategory(null)).ToList();
    }

    public static List<AgreementListData> ToAgreementList(this ICollection<DbAgreement> list)
    {
        return list.Select(dbAgreement => dbAgreement.ToAgreementListData()).ToList();
    }

    public static List<ConsentUserAgreementData> ToConsentUserAgreementDataList(this ICollection<DbConsentUserAgreement> list)
    {
        return list.Select(cas => cas.ToConsentUserAgreementData()).ToList();
    }

    public static List<Collection> ToCollectionList(this ICollection<DbCollection> list)
    {
        return list.Select(dbCollection => dbCollection.ToCollection()).ToList();
    }
}
