using System;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Members take implicit sequential values, so each number is the member's position. Insert new
    /// members only at the end, and never remove or reorder any, or every later value shifts.
    /// </summary>
    public enum CacheEventType
    {
        CategoryStored,
        CategoryDeleted,
        GlobalRoleIdentityStored,
        GlobalRoleIdentityDeleted,
        ItemsInVaultDeleted,
        LanguageStored,
        MediaAnalyserStored,
        MediaAnalyserDeleted,
        MediaContentReferenceStored,
        MediaConverterStored,
        MediaFormatStored,
        MediaFormatDeleted,
        MediaItemStored,
        MediaItemDeleted,
        MediaStorageTypeStored,
        MetadataStored,
        MetadataDefinitionStored,
        MetadataDefinitionDeleted,
        MetadataDefinitionMappingStored,
        MetadataDefinitionMappingDeleted,
        MetadataDeleted,
        ConversionEffectFactoryTypeStored,
        TypeRegistrationDeleted,
        TypeRegistrationStored,
        VaultAccessStored,
        VaultStored,
        VaultDeleted,
        VaultMetadataDefinitionStored,
        /// <summary>
        /// Obsolete members are kept so the members after them keep their numbers.
        /// </summary>
        [Obsolete("AuthenticationTicketChanged is no longer needed, Authentication tickets are stored in the db.")]
        AuthenticationTicketChanged,

        [Obsolete("AuthenticationTicketCacheRequest is no longer needed, Authentication tickets are stored in the db.")]
        AuthenticationTicketCacheRequest,

        [Obsolete("AuthenticationTicketCacheResponse is no longer needed, Authentication tickets are stored in the db.")]
        AuthenticationTicketCacheResponse,
        /// <summary>
        /// Appended after the obsolete block, so it keeps the next number in sequence.
        /// </summary>
        MediaItemPublished,
        ClientIdentityDeleted,
        ClientIdentityModified,
        ClientIdentityCreated,
        MediaShareStored,
        MediaShareDeleted,
        /// <summary>
        /// Kept only to hold its position. Job triggers cover this case.
        /// </summary>
        [Obsolete("Uses job triggers instead")]
        MediaReadyForStorage,
        PublishedMediaContentReferenceUpdated,
        MediaStorageTypeDeleted,
        RoleCreated,
        LanguageDeleted,
        MediaVersionUpdated,
        MediaVersionDeleted,
        MediaConverterDeleted,
        CollectionCreated,
        CollectionDeleted,
        CollectionChanged,
        MediaVersionCreated,
        MediaVersionAltered,
        AgreementCreated,
        AgreementDeleted,
        AgreementChanged,
        AgreementsAddedToMediaItem,
        AgreementFileCreated,
        AgreementFileDeleted,
        MediaItemUndeleted,
        PublishingSourcesModified,
        RoleDeleted,
        MediaItemCreated,
        ConsentAgreementSettingsModified,
        ConsentAgreementMailTemplatesModified,
        TranslationsModified,
        ConsentUserAgreementCreated,
        ConsentUserAgreementModified,
        ConsentUserDeleted,
        ConsentUserCreated,
        ConsentUserModified,
        ConsentAgreementDeleted,
        ConsentAgreementCreated,
        /// <summary>
        /// Add new event types after this member.
        /// </summary>
        ConsentAgreementModified
    }
}
