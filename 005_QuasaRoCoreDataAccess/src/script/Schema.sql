-- Core schema of the QuasaRo database, from the EF mappings of QuasaRo.Core.DataAccess and the
-- raw SQL of its repositories and data patches. Run by DatabaseSchemeUpdater while the stored
-- DatabaseSchemaVersion is below LatestSchemeVersion. BatchJobs and ScheduledJobs have their own
-- scripts.

CREATE TABLE dbo.ApplicationSettings (
    [Key] nvarchar(255) NOT NULL,
    [Value] nvarchar(max) NULL,
    CONSTRAINT PK_ApplicationSettings PRIMARY KEY ([Key])
)
GO

CREATE TABLE dbo.Languages (
    LanguageId int IDENTITY(1,1) NOT NULL,
    LanguageCode nvarchar(25) NULL,
    CONSTRAINT PK_Languages PRIMARY KEY (LanguageId)
)
GO

CREATE TABLE dbo.MetadataDefinitionTypes (
    MetadataDefinitionTypeId int NOT NULL,
    [Name] nvarchar(250) NOT NULL,
    CONSTRAINT PK_MetadataDefinitionTypes PRIMARY KEY (MetadataDefinitionTypeId)
)
GO

CREATE TABLE dbo.MetadataDefinitions (
    MetadataDefinitionId int IDENTITY(1,1) NOT NULL,
    MetadataDefinitionTypeId int NOT NULL,
    MetadataTypeId int NOT NULL,
    [Name] nvarchar(250) NULL,
    [Description] nvarchar(2048) NULL,
    IsReadOnly bit NOT NULL,
    IsMultilingual bit NOT NULL,
    SymbolKey nvarchar(max) NULL,
    CONSTRAINT PK_MetadataDefinitions PRIMARY KEY (MetadataDefinitionId)
)
GO

CREATE UNIQUE INDEX UNIQUE_MetadataDefinitionType_Name ON dbo.MetadataDefinitions (MetadataDefinitionTypeId, [Name])
GO

CREATE TABLE dbo.MetadataDefinitionMappings (
    SourceMetadataDefinitionId int NOT NULL,
    TargetMetadataDefinitionId int NOT NULL,
    Priority int NOT NULL,
    CONSTRAINT PK_MetadataDefinitionMappings PRIMARY KEY (SourceMetadataDefinitionId, TargetMetadataDefinitionId),
    CONSTRAINT FK_MetadataDefinitionMappings_Source FOREIGN KEY (SourceMetadataDefinitionId) REFERENCES dbo.MetadataDefinitions (MetadataDefinitionId),
    CONSTRAINT FK_MetadataDefinitionMappings_Target FOREIGN KEY (TargetMetadataDefinitionId) REFERENCES dbo.MetadataDefinitions (MetadataDefinitionId)
)
GO

CREATE TABLE dbo.Vaults (
    VaultId int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(255) NULL,
    [Description] nvarchar(max) NULL,
    Settings nvarchar(max) NULL,
    DeletedDate datetime NULL,
    CONSTRAINT PK_Vaults PRIMARY KEY (VaultId)
)
GO

CREATE TABLE dbo.VaultAccess (
    VaultId int NOT NULL,
    ClaimType nvarchar(255) NOT NULL,
    ClaimValue nvarchar(255) NOT NULL,
    VaultRoleId int NOT NULL,
    DisplayName nvarchar(255) NULL,
    CONSTRAINT PK_VaultAccess PRIMARY KEY (VaultId, ClaimType, ClaimValue),
    CONSTRAINT FK_VaultAccess_Vaults FOREIGN KEY (VaultId) REFERENCES dbo.Vaults (VaultId) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.VaultMetadataDefinitions (
    VaultId int NOT NULL,
    MetadataDefinitionId int NOT NULL,
    IsAltText bit NOT NULL,
    IsTitle bit NOT NULL,
    IsMandatory bit NOT NULL,
    CONSTRAINT PK_VaultMetadataDefinitions PRIMARY KEY (VaultId, MetadataDefinitionId),
    CONSTRAINT FK_VaultMetadataDefinitions_Vaults FOREIGN KEY (VaultId) REFERENCES dbo.Vaults (VaultId) ON DELETE CASCADE,
    CONSTRAINT FK_VaultMetadataDefinitions_MetadataDefinitions FOREIGN KEY (MetadataDefinitionId) REFERENCES dbo.MetadataDefinitions (MetadataDefinitionId)
)
GO

CREATE TABLE dbo.GlobalRoleIdentities (
    ClaimType nvarchar(255) NOT NULL,
    ClaimValue nvarchar(255) NOT NULL,
    GlobalRoleId int NOT NULL,
    DisplayName nvarchar(255) NULL,
    CONSTRAINT PK_GlobalRoleIdentities PRIMARY KEY (ClaimType, ClaimValue)
)
GO

CREATE TABLE dbo.Categories (
    CategoryId int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(255) NULL,
    ParentCategoryId int NULL,
    CONSTRAINT PK_Categories PRIMARY KEY (CategoryId),
    CONSTRAINT FK_Categories_Categories FOREIGN KEY (ParentCategoryId) REFERENCES dbo.Categories (CategoryId)
)
GO

CREATE TABLE dbo.MediaItems (
    MediaItemId int IDENTITY(1,1) NOT NULL,
    VaultId int NULL,
    Deleted bit NOT NULL,
    DeletedDate smalldatetime NULL,
    [Version] rowversion NOT NULL,
    CurrentVersionId int NULL,
    [State] int NOT NULL,
    CONSTRAINT PK_MediaItems PRIMARY KEY (MediaItemId)
)
GO

CREATE INDEX IX_MediaItems_VaultId ON dbo.MediaItems (VaultId)
GO

CREATE TABLE dbo.ContentHashes (
    Id int IDENTITY(1,1) NOT NULL,
    ContentLength bigint NOT NULL,
    [Hash] varchar(255) NOT NULL,
    CONSTRAINT PK_ContentHashes PRIMARY KEY (Id)
)
GO

CREATE INDEX IX_ContentHashes_Hash ON dbo.ContentHashes ([Hash])
GO

CREATE TABLE dbo.MediaVersions (
    Id int IDENTITY(1,1) NOT NULL,
    MediaItemId int NOT NULL,
    [Name] nvarchar(250) NULL,
    [State] int NOT NULL,
    Deleted bit NOT NULL,
    Created datetime NOT NULL,
    CreatedBy nvarchar(250) NULL,
    ContentHashId int NULL,
    Comment nvarchar(2000) NULL,
    [Version] rowversion NOT NULL,
    CONSTRAINT PK_MediaVersions PRIMARY KEY (Id),
    CONSTRAINT FK_MediaVersions_MediaItems FOREIGN KEY (MediaItemId) REFERENCES dbo.MediaItems (MediaItemId)
)
GO

CREATE INDEX IX_MediaVersions_MediaItemId ON dbo.MediaVersions (MediaItemId)
GO

CREATE TABLE dbo.MediaItemCategories (
    MediaItemId int NOT NULL,
    CategoryId int NOT NULL,
    CONSTRAINT PK_MediaItemCategories PRIMARY KEY (MediaItemId, CategoryId),
    CONSTRAINT FK_MediaItemCategory_MediaItems FOREIGN KEY (MediaItemId) REFERENCES dbo.MediaItems (MediaItemId) ON DELETE CASCADE,
    CONSTRAINT FK_MediaItemCategory_Categories FOREIGN KEY (CategoryId) REFERENCES dbo.Categories (CategoryId)
)
GO

CREATE TABLE dbo.Agreements (
    Id int IDENTITY(1,1) NOT NULL,
    LegalBasis tinyint NOT NULL,
    ValidToDate datetime NULL,
    DateCreated datetime NOT NULL,
    AgreementIdentifier nvarchar(255) NOT NULL,
    DocumentLink nvarchar(255) NULL,
    Comment nvarchar(255) NULL,
    CONSTRAINT PK_Agreements PRIMARY KEY (Id)
)
GO

CREATE TABLE dbo.AgreementFiles (
    Id uniqueidentifier NOT NULL DEFAULT (NEWID()),
    AgreementId int NOT NULL,
    FileName nvarchar(255) NOT NULL,
    [Data] varbinary(max) NOT NULL,
    [Size] AS (CAST(DATALENGTH([Data]) AS bigint)),
    CONSTRAINT PK_AgreementFiles PRIMARY KEY (Id),
    CONSTRAINT FK_AgreementFiles_Agreements FOREIGN KEY (AgreementId) REFERENCES dbo.Agreements (Id) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.MediaItemAgreements (
    MediaItemId int NOT NULL,
    AgreementId int NOT NULL,
    CONSTRAINT PK_MediaItemAgreements PRIMARY KEY (MediaItemId, AgreementId),
    CONSTRAINT FK_MediaItemAgreement_MediaItems FOREIGN KEY (MediaItemId) REFERENCES dbo.MediaItems (MediaItemId) ON DELETE CASCADE,
    CONSTRAINT FK_MediaItemAgreements_Agreements FOREIGN KEY (AgreementId) REFERENCES dbo.Agreements (Id) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.ConsentAgreements (
    Id int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(255) NOT NULL,
    Archived bit NOT NULL,
    Locked bit NOT NULL,
    CONSTRAINT PK_ConsentAgreements PRIMARY KEY (Id)
)
GO

CREATE TABLE dbo.ConsentAgreementFiles (
    Id int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(255) NOT NULL,
    ConsentAgreementId int NOT NULL,
    ContentType nvarchar(255) NOT NULL,
    LastModified datetimeoffset NOT NULL,
    Completed bit NOT NULL,
    CONSTRAINT PK_ConsentAgreementFiles PRIMARY KEY (Id),
    CONSTRAINT FK_ConsentAgreementFiles_ConsentAgreements FOREIGN KEY (ConsentAgreementId) REFERENCES dbo.ConsentAgreements (Id) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.ConsentUsers (
    Id int IDENTITY(1,1) NOT NULL,
    FirstName nvarchar(255) NULL,
    LastName nvarchar(255) NULL,
    Email nvarchar(255) NOT NULL,
    Comment nvarchar(max) NULL,
    AuthToken nvarchar(255) NULL,
    AuthTokenExpires datetimeoffset NULL,
    Deleted bit NULL,
    Info nvarchar(max) NULL,
    CONSTRAINT PK_ConsentUsers PRIMARY KEY (Id),
    CONSTRAINT UC_Email UNIQUE (Email)
)
GO

CREATE TABLE dbo.ConsentUserAgreements (
    ConsentUserId int NOT NULL,
    ConsentAgreementId int NOT NULL,
    [Status] int NOT NULL,
    ValidToDate datetimeoffset NULL,
    DateCreated datetimeoffset NOT NULL,
    CONSTRAINT PK_ConsentUserAgreements PRIMARY KEY (ConsentUserId, ConsentAgreementId),
    CONSTRAINT FK_ConsentUserAgreements_ConsentUsers FOREIGN KEY (ConsentUserId) REFERENCES dbo.ConsentUsers (Id) ON DELETE CASCADE,
    CONSTRAINT FK_ConsentUserAgreements_ConsentAgreements FOREIGN KEY (ConsentAgreementId) REFERENCES dbo.ConsentAgreements (Id)
)
GO

CREATE TABLE dbo.MediaItemConsentUserAgreements (
    MediaItemId int NOT NULL,
    ConsentUserId int NOT NULL,
    ConsentAgreementId int NOT NULL,
    CONSTRAINT PK_MediaItemConsentUserAgreements PRIMARY KEY (MediaItemId, ConsentUserId, ConsentAgreementId),
    CONSTRAINT FK_MediaItemConsentUserAgreements_MediaItems FOREIGN KEY (MediaItemId) REFERENCES dbo.MediaItems (MediaItemId) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.Collections (
    Id int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(255) NULL,
    CONSTRAINT PK_Collections PRIMARY KEY (Id)
)
GO

CREATE TABLE dbo.CollectionMedia (
    CollectionId int NOT NULL,
    MediaItemId int NOT NULL,
    CONSTRAINT PK_CollectionMedia PRIMARY KEY (CollectionId, MediaItemId),
    CONSTRAINT FK_CollectionMedia_Collections FOREIGN KEY (CollectionId) REFERENCES dbo.Collections (Id) ON DELETE CASCADE,
    CONSTRAINT FK_CollectionMedia_MediaItems FOREIGN KEY (MediaItemId) REFERENCES dbo.MediaItems (MediaItemId)
)
GO

CREATE TABLE dbo.MediaShares (
    Id varchar(20) NOT NULL,
    [Name] nvarchar(255) NOT NULL,
    ExpiryDate datetime NULL,
    Deleted bit NOT NULL,
    Created datetime NOT NULL,
    CreatedBy nvarchar(250) NOT NULL,
    MediaFormatId int NOT NULL,
    CONSTRAINT PK_MediaShares PRIMARY KEY (Id)
)
GO

CREATE TABLE dbo.MediaShareItems (
    MediaShareId varchar(20) NOT NULL,
    MediaItemId int NOT NULL,
    Deleted bit NOT NULL,
    CONSTRAINT PK_MediaShareItems PRIMARY KEY (MediaShareId, MediaItemId),
    CONSTRAINT FK_MediaShareItems_MediaShares FOREIGN KEY (MediaShareId) REFERENCES dbo.MediaShares (Id) ON DELETE CASCADE,
    CONSTRAINT FK_MediaShareItems_MediaItems FOREIGN KEY (MediaItemId) REFERENCES dbo.MediaItems (MediaItemId)
)
GO

CREATE TABLE dbo.MediaStorageTypes (
    MediaStorageTypeId int IDENTITY(1,1) NOT NULL,
    [Type] nvarchar(2048) NULL,
    Priority int NOT NULL,
    Settings nvarchar(max) NULL,
    CONSTRAINT PK_MediaStorageTypes PRIMARY KEY (MediaStorageTypeId)
)
GO

CREATE TABLE dbo.MediaConverterTypes (
    MediaConverterTypeId int IDENTITY(1,1) NOT NULL,
    [Type] nvarchar(2048) NULL,
    Priority int NULL,
    Settings nvarchar(max) NULL,
    CONSTRAINT PK_MediaConverterTypes PRIMARY KEY (MediaConverterTypeId)
)
GO

CREATE TABLE dbo.MediaAnalyserTypes (
    MediaAnalyserTypeId int IDENTITY(1,1) NOT NULL,
    [Type] nvarchar(2048) NULL,
    Priority int NULL,
    CONSTRAINT PK_MediaAnalyserTypes PRIMARY KEY (MediaAnalyserTypeId)
)
GO

CREATE TABLE dbo.MediaEditorTypes (
    MediaEditorTypeId int IDENTITY(1,1) NOT NULL,
    [Type] nvarchar(2048) NULL,
    Priority int NULL,
    CONSTRAINT PK_MediaEditorTypes PRIMARY KEY (MediaEditorTypeId)
)
GO

CREATE TABLE dbo.ConversionEffectFactoryTypes (
    ConversionEffectFactoryTypeId int IDENTITY(1,1) NOT NULL,
    [Name] nvarchar(250) NOT NULL,
    [Type] nvarchar(2048) NOT NULL,
    Configuration nvarchar(max) NULL,
    CONSTRAINT PK_ConversionEffectFactoryTypes PRIMARY KEY (ConversionEffectFactoryTypeId)
)
GO

CREATE TABLE dbo.MediaConversions (
    MediaConversionId int IDENTITY(1,1) NOT NULL,
    MediaConversionType int NOT NULL,
    [Name] nvarchar(50) NULL,
    [Format] nvarchar(50) NULL,
    SystemFormat bit NOT NULL,
    CONSTRAINT PK_MediaConversions PRIMARY KEY (MediaConversionId)
)
GO

CREATE TABLE dbo.ImageConversions (
    MediaConversionId int NOT NULL,
    MediaConversionType int NULL,
    Width int NULL,
    Height int NULL,
    Dpi int NULL,
    KeepAspectRatio bit NOT NULL,
    IccProfile nvarchar(255) NULL,
    AspectRatio float NOT NULL,
    CompressionQuality tinyint NULL,
    CONSTRAINT PK_ImageConversions PRIMARY KEY (MediaConversionId),
    CONSTRAINT FK_ImageConversions_MediaConversions FOREIGN KEY (MediaConversionId) REFERENCES dbo.MediaConversions (MediaConversionId) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.GenericConversions (
    MediaConversionId int NOT NULL,
    MediaConversionType int NULL,
    Width int NULL,
    Height int NULL,
    KeepAspectRatio bit NOT NULL,
    AspectRatio float NOT NULL,
    CONSTRAINT PK_GenericConversions PRIMARY KEY (MediaConversionId),
    CONSTRAINT FK_GenericConversions_MediaConversions FOREIGN KEY (MediaConversionId) REFERENCES dbo.MediaConversions (MediaConversionId) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.MediaConversionEffects (
    MediaConversionId int NOT NULL,
    ConversionEffectFactoryTypeId int NOT NULL,
    RunOrder int NOT NULL,
    Configuration nvarchar(max) NULL,
    CONSTRAINT PK_MediaConversionEffects PRIMARY KEY (MediaConversionId, ConversionEffectFactoryTypeId),
    CONSTRAINT FK_MediaConversionEffects_MediaConversions FOREIGN KEY (MediaConversionId) REFERENCES dbo.MediaConversions (MediaConversionId) ON DELETE CASCADE,
    CONSTRAINT FK_MediaConversionEffects_ConversionEffectFactoryTypes FOREIGN KEY (ConversionEffectFactoryTypeId) REFERENCES dbo.ConversionEffectFactoryTypes (ConversionEffectFactoryTypeId)
)
GO

CREATE TABLE dbo.MediaFormats (
    Id int IDENTITY(1,1) NOT NULL,
    TypeId int NOT NULL,
    [Data] nvarchar(max) NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    SystemFormat bit NOT NULL,
    [Hash] char(32) NOT NULL,
    Deleted bit NOT NULL,
    [Index] bit NOT NULL,
    AutoConvert bit NOT NULL,
    LastModified datetime NOT NULL,
    CONSTRAINT PK_MediaFormats PRIMARY KEY (Id)
)
GO

CREATE INDEX IX_MediaFormats_Hash ON dbo.MediaFormats (TypeId, [Hash])
GO

CREATE TABLE dbo.ContentTypeDefinitions (
    Extension nvarchar(20) NOT NULL,
    ContentType nvarchar(100) NULL,
    Icon varbinary(max) NULL,
    CONSTRAINT PK_ContentTypeDefinitions PRIMARY KEY (Extension)
)
GO

CREATE TABLE dbo.MediaContentReferences (
    MediaContentReferenceId varchar(30) NOT NULL,
    VersionId int NOT NULL,
    [Name] nvarchar(255) NULL,
    MediaConversionId int NOT NULL,
    MediaStorageTypeId int NULL,
    MediaStorageId int NULL,
    MediaStorageValue nvarchar(max) NULL,
    ContentType nvarchar(100) NULL,
    DateModified datetime NULL,
    ETag nvarchar(255) NULL,
    Deleted bit NOT NULL,
    RegenerateMedia bit NOT NULL,
    MediaConverterTypeId int NULL,
    MediaInformation nvarchar(max) NULL,
    CONSTRAINT PK_MediaContentReferences PRIMARY KEY (MediaContentReferenceId),
    CONSTRAINT FK_MediaContentReferences_MediaVersions FOREIGN KEY (VersionId) REFERENCES dbo.MediaVersions (Id)
)
GO

CREATE INDEX IX_MediaContentReferences_VersionId ON dbo.MediaContentReferences (VersionId, MediaConversionId)
GO

CREATE INDEX IX_MediaContentReferences_MediaConversionId ON dbo.MediaContentReferences (MediaConversionId)
GO

CREATE TABLE dbo.PublishingSources (
    PublishingSourceId int IDENTITY(1,1) NOT NULL,
    Identifier nvarchar(250) NOT NULL,
    CONSTRAINT PK_PublishingSources PRIMARY KEY (PublishingSourceId)
)
GO

CREATE TABLE dbo.PublishedMediaContentReferences (
    PublishedMediaContentReferenceId varchar(30) NOT NULL,
    MediaContentReferenceId varchar(30) NULL,
    PublishingSourceId int NOT NULL,
    MediaInformation nvarchar(max) NULL,
    RedirectTo varchar(30) NULL,
    CONSTRAINT PK_PublishedMediaContentReference PRIMARY KEY (PublishedMediaContentReferenceId),
    CONSTRAINT FK_PublishedMediaContentReferences_MediaContentReferences FOREIGN KEY (MediaContentReferenceId) REFERENCES dbo.MediaContentReferences (MediaContentReferenceId),
    CONSTRAINT FK_PublishedMediaContentReferences_PublishingSources FOREIGN KEY (PublishingSourceId) REFERENCES dbo.PublishingSources (PublishingSourceId)
)
GO

CREATE INDEX IX_PublishedMediaContentReferences_MediaContentReferenceId ON dbo.PublishedMediaContentReferences (MediaContentReferenceId)
GO

CREATE TABLE dbo.PublishDetails (
    Id int IDENTITY(1,1) NOT NULL,
    PublishedMediaContentReferenceId varchar(30) NOT NULL,
    [Data] nvarchar(4000) NOT NULL,
    [Date] datetime NOT NULL,
    CONSTRAINT PK_PublishDetails PRIMARY KEY (Id),
    CONSTRAINT FK_PublishDetails_PublishedMediaContentReferences FOREIGN KEY (PublishedMediaContentReferenceId) REFERENCES dbo.PublishedMediaContentReferences (PublishedMediaContentReferenceId) ON DELETE CASCADE
)
GO

CREATE TABLE dbo.Metadata (
    MetadataId int IDENTITY(1,1) NOT NULL,
    VersionId int NOT NULL,
    MetadataDefinitionId int NOT NULL,
    LanguageId int NULL,
    MetadataTypeId int NOT NULL,
    StringValue nvarchar(250) NULL,
    LongStringValue nvarchar(max) NULL,
    BooleanValue bit NULL,
    IntegerValue int NULL,
    DecimalValue decimal(19,9) NULL,
    DateTimeValue datetime NULL,
    CONSTRAINT PK_Metadata PRIMARY KEY (MetadataId),
    CONSTRAINT FK_Metadata_MediaVersions FOREIGN KEY (VersionId) REFERENCES dbo.MediaVersions (Id) ON DELETE CASCADE,
    CONSTRAINT FK_Metadata_MetadataDefinitions FOREIGN KEY (MetadataDefinitionId) REFERENCES dbo.MetadataDefinitions (MetadataDefinitionId),
    CONSTRAINT FK_Metadata_Languages FOREIGN KEY (LanguageId) REFERENCES dbo.Languages (LanguageId)
)
GO

CREATE INDEX IX_Metadata_VersionId ON dbo.Metadata (VersionId)
GO

CREATE INDEX IX_Metadata_MetadataDefinitionId ON dbo.Metadata (MetadataDefinitionId)
GO

CREATE TABLE dbo.TypeRegistrations (
    Id int IDENTITY(1,1) NOT NULL,
    [Type] nvarchar(2048) NOT NULL,
    Configuration nvarchar(4000) NULL,
    CONSTRAINT PK_TypeRegistrations PRIMARY KEY (Id)
)
GO

-- Type is too long for a unique index, so duplicates are refused here; TypeRegistrationRepository
-- looks for error 50000 naming ValidateUniqueType.
CREATE TRIGGER dbo.ValidateUniqueType ON dbo.TypeRegistrations AFTER INSERT, UPDATE
AS
BEGIN
    IF EXISTS (SELECT t.[Type] FROM dbo.TypeRegistrations t INNER JOIN inserted i ON t.[Type] = i.[Type] GROUP BY t.[Type] HAVING COUNT(*) > 1)
    BEGIN
        RAISERROR('ValidateUniqueType: the type is already registered', 16, 1)
        ROLLBACK TRANSACTION
    END
END
GO

CREATE TABLE dbo.ClientIdentities (
    Username nvarchar(255) NOT NULL,
    PasswordHash nvarchar(255) NOT NULL,
    AllowImpersonate bit NOT NULL,
    ApplicationName nvarchar(255) NULL,
    Author nvarchar(255) NULL,
    RedirectUrl varchar(2083) NULL,
    Config nvarchar(max) NULL,
    CONSTRAINT PK_ClientIdentities PRIMARY KEY (Username)
)
GO

CREATE TABLE dbo.OAuthRefreshTokens (
    RefreshToken nvarchar(20) NOT NULL,
    ClientIdentity nvarchar(255) NOT NULL,
    ResourceOwner nvarchar(256) NOT NULL,
    Expires datetime NULL,
    [Data] nvarchar(max) NULL,
    CONSTRAINT PK_OAuthRefreshTokens PRIMARY KEY (RefreshToken)
)
GO

CREATE TABLE dbo.OAuthAuthorizationTokens (
    Id int IDENTITY(1,1) NOT NULL,
    AuthorizationToken nvarchar(30) NULL,
    ClientId nvarchar(255) NOT NULL,
    RedirectUrl nvarchar(2083) NULL,
    PinCode nvarchar(16) NULL,
    Expires datetime NOT NULL,
    [Data] nvarchar(max) NULL,
    CONSTRAINT PK_OAuthAuthorizationTokens PRIMARY KEY (Id)
)
GO

CREATE TABLE dbo.OAuthAccessTokens (
    AccessToken nvarchar(450) NOT NULL,
    AuthTicket nvarchar(max) NOT NULL,
    Expires datetime NOT NULL,
    CONSTRAINT PK_OAuthAccessTokens PRIMARY KEY (AccessToken)
)
GO

CREATE TABLE dbo.QueuedOperations (
    Id int IDENTITY(1,1) NOT NULL,
    Operation int NOT NULL,
    Priority int NOT NULL,
    Started datetime NULL,
    Argument nvarchar(max) NULL,
    CONSTRAINT PK_QueuedOperations PRIMARY KEY (Id)
)
GO

CREATE TABLE dbo.AuditHistory (
    Id int IDENTITY(1,1) NOT NULL,
    [Date] datetimeoffset NOT NULL,
    [Table] nvarchar(255) NULL,
    Operation int NOT NULL,
    [Description] nvarchar(255) NULL,
    Key1 int NOT NULL,
    Key2 int NULL,
    ChangedByUsername nvarchar(255) NULL,
    ChangedByConsentUserId int NULL,
    ChangedByIp nvarchar(255) NULL,
    OldData nvarchar(max) NULL,
    NewData nvarchar(max) NULL,
    CONSTRAINT PK_AuditHistory PRIMARY KEY (Id)
)
GO

CREATE INDEX IX_AuditHistory_Table_Key1 ON dbo.AuditHistory ([Table], Key1)
GO

CREATE TABLE dbo.Translations (
    [Key] nvarchar(255) NOT NULL,
    Lang nvarchar(10) NOT NULL,
    [Value] nvarchar(max) NOT NULL,
    CONSTRAINT PK_Translations PRIMARY KEY ([Key], Lang)
)
GO

-- Blobs of QuasaRo.Core.Storage's SmallMediaStorage (same database, its own EF context).
CREATE TABLE dbo.SmallMediaContents (
    MediaContentReferenceId varchar(30) NOT NULL,
    Content varbinary(max) NULL,
    CONSTRAINT PK_SmallMediaContents PRIMARY KEY (MediaContentReferenceId)
)
GO
