/*
 * Seeds a demo data set for the current user inside one transaction. It makes sure metadata
 * definitions, two languages, a category tree, media storage types and converters exist, tops the
 * user's vaults up to three, adds one image item per vault, and adds two video items to the first
 * vault. The Ensure helpers look a row up and create it only when it is missing, so a rerun reuses
 * those rows, but media items and content references are created anew on every run. Caches are
 * cleared first so the lookups read current data, and the transaction scope is completed only
 * after every step has succeeded.
 */
using QuasaRo.Core.Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using System.Transactions;
using IService = QuasaRo.Common.Services.IService;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Demo data seeder. The repositories and services it calls, such as VaultRepository and
    /// MediaFormatService, are not declared here and come from ServiceBase, which is built from the
    /// context and factories given to the constructor.
    /// </summary>
    internal class DemoService : ServiceBase, IDemoService
    {
        public DemoService(QuasaRo.Core.Common.Services.IServiceContext serviceContext, IServiceFactory serviceFactory, QuasaRo.Core.DataAccess.IRepositoryFactory repositoryFactory)
            : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        /// <summary>
        /// Steps run in dependency order. Definitions, vaults, languages and categories must exist
        /// before the media items that reference them, and items must be created before the content
        /// references that use their version ids.
        /// </summary>
        public void SetupDemoContent()
        {
            // This runs before the transaction opens, so every Get inside it reads from the
            // database rather than from entries cached by an earlier run.
            ClearCache();
            // The scope is completed only at the end of the block; an exception anywhere before
            // that leaves it uncompleted.
            using (var ts = new QuasaRo.Core.Transactions.CoreTransactionScope())
            {
                // Each definition is matched on its name plus definition type. The MetadataTypes
                // argument is used only when a new row is created, so an existing "Title"/Custom
                // row is reused whatever its value type.
                var titleMetadata = EnsureMetadataDefinition("Title", MetadataDefinitionTypes.Custom, MetadataTypes.String);
                var altTextMetadata = EnsureMetadataDefinition("AltText", MetadataDefinitionTypes.Custom, MetadataTypes.String);
                var favouriteMetadata = EnsureMetadataDefinition("Favourite", MetadataDefinitionTypes.Custom, MetadataTypes.Boolean);
                var priceMetadata = EnsureMetadataDefinition("Price", MetadataDefinitionTypes.Custom, MetadataTypes.Decimal);
                var numberOfDownloadsMetadata = EnsureMetadataDefinition("Number of downloads", MetadataDefinitionTypes.Custom, MetadataTypes.Integer);
                var descriptionMetadata = EnsureMetadataDefinition("Description", MetadataDefinitionTypes.Custom, MetadataTypes.LongString);
                var publishedDateMetadata = EnsureMetadataDefinition("Published date", MetadataDefinitionTypes.Custom, MetadataTypes.DateTime);

                var vaultTitleMetadata = titleMetadata; // the same "Title"/Custom row: a second instance of it in one item's metadata fails to attach
                var vaultCaptionMetadata = EnsureMetadataDefinition("Caption", MetadataDefinitionTypes.Custom, MetadataTypes.String);

                // These Audio definitions are used only by the two video items further down, not
                // by the image items.
                var audioArtistMetadata = EnsureMetadataDefinition("Artist", MetadataDefinitionTypes.Audio, MetadataTypes.String);
                var audioAlbumMetadata = EnsureMetadataDefinition("Album", MetadataDefinitionTypes.Audio, MetadataTypes.String);
                var audioSongMetadata = EnsureMetadataDefinition("Song", MetadataDefinitionTypes.Audio, MetadataTypes.String);
                var audioLyricsMetadata = EnsureMetadataDefinition("Lyrics", MetadataDefinitionTypes.Audio, MetadataTypes.LongString);

                // These Image-type definitions receive the width and height values that alternate
                // between even and odd items.
                var imageWidthMetadata = EnsureMetadataDefinition("ImageWidth", MetadataDefinitionTypes.Image, MetadataTypes.Integer);
                var imageHeightMetadata = EnsureMetadataDefinition("ImageHeight", MetadataDefinitionTypes.Image, MetadataTypes.Integer);


                // This is the target count of vaults the current user has full control over.
                // Vaults that already exist count toward it.
                const int numberOfVaultsToCreate = 3;

                var imageFormat = new ImageFormat { Width = 400, Name = "Super format" };
                // The format is registered as a system format before any items exist; the content
                // references below use MediaFormatService.OriginalFormat instead.
                MediaFormatService.EnsureSystemFormat(imageFormat);

                IList<DbVault> vaults = GetVaultsForCurrentUser();
                int existingNumberOfVaults = 0;
                // A null result is treated as zero existing vaults, so all three get created.
                if (vaults != null)
                {
                    existingNumberOfVaults = vaults.Count;
                }

                if (existingNumberOfVaults < numberOfVaultsToCreate)
                {
                    // Numbering starts at the existing count. For example, with one vault already
                    // present, vaultNo runs 1 and 2, which creates "Vault 1" and "Vault 2" and
                    // brings the total to three.
                    for (int vaultNo = existingNumberOfVaults; vaultNo < numberOfVaultsToCreate; vaultNo++)
                    {
                        string name = "Vault " + vaultNo;
                        string description = "Description for " + name;
                        CreateVault(name, altTextMetadata, titleMetadata, description);
                    }
                    // The list is reloaded so it holds the newly created vaults with their
                    // database ids, which the media items below need.
                    vaults = GetVaultsForCurrentUser();

                    // If the reload still finds fewer than three vaults the user has full control
                    // over, the setup is aborted before anything further is written.
                    if (vaults.Count < numberOfVaultsToCreate)
                    {
                        throw new ApplicationException("Couldn't create vaults for user " + CurrentUser);
                    }
                }

                if (vaults == null)
                {
                    throw new ApplicationException("No vaults was found, they should have been created!? Aborting....");

                }

                // GetAll returns every vault, not only the current user's. Just the first one in
                // that list gets a description filled in from its name when it has none.
                var vaultsWithoutDescription = VaultRepository.GetAll();
                if (string.IsNullOrEmpty(vaultsWithoutDescription[0].Description))
                {
                    vaultsWithoutDescription[0].Description = "Description for " + vaultsWithoutDescription[0].Name;
                    VaultRepository.UpdateVault(vaultsWithoutDescription[0]);
                }

                // Both languages are needed before the items, because each item carries
                // language-specific alt and title values for them.
                DbLanguage swedishLanguage = EnsureLanguage("sv");
                DbLanguage englishLanguage = EnsureLanguage("en");

                DbCategory categoryOne = null;
                DbCategory categoryTwo = null;
                DbCategory subCategoryOne = null;

                // When fewer than three categories come back, a new tree is created: the root
                // "Kategorier" with "Kategori ett" and "Kategori två" as children. The children
                // read subCategoryOne.CategoryId after Create, so Create has to fill that id in.
                if (CategoryRepository.GetThreeLevelsOfCategories().Count < 3)
                {
                    subCategoryOne = new DbCategory { Name = "Kategorier", ParentCategoryId = null };
                    CategoryRepository.Create(subCategoryOne);

                    categoryOne = new DbCategory { Name = "Kategori ett", ParentCategoryId = subCategoryOne.CategoryId };
                    CategoryRepository.Create(categoryOne);

                    categoryTwo = new DbCategory { Name = "Kategori två", ParentCategoryId = subCategoryOne.CategoryId };
                    CategoryRepository.Create(categoryTwo);
                }
                else
                {
                    // Otherwise the existing categories are matched by exact name. Any of the
                    // three names that is not found stays null and is left out of the item's
                    // category list.
                    foreach (var category in CategoryRepository.GetThreeLevelsOfCategories())
                    {
                        switch (category.Name)
                        {
                            case "Kategori ett":
                                categoryOne = category;
                                break;
                            case "Kategori två":
                                categoryTwo = category;
                                break;
                            case "Kategorier":
                                subCategoryOne = category;
                                break;
                            default:
                                break;
                        }
                    }
                }

                // The created items are kept here so that a content reference can be added for
                // each of them once the storage type is known.
                var mediaItems = new List<DbMediaItem>();
                for (int i = 0; i < vaults.Count; i++)
                {
                    var vault = vaults[i];
                    // Every item gets the root category plus one child that alternates by index: i
                    // = 0 gives root and "Kategori ett", i = 1 gives root and "Kategori två". Any
                    // null entries are dropped.
                    var categories = new List<DbCategory> { subCategoryOne, i % 2 == 0 ? categoryOne : categoryTwo }.Where(c => c != null).ToList();
                    // Both the Vault navigation property and VaultId are set on the new item.
                    var mediaItem = new DbMediaItem
                    {
                        Vault = vault,
                        VaultId = vault.VaultId,
                        Categories = categories,
                        MediaVersion = new DbMediaVersion
                        {
                        CreatedBy = CurrentUser.Username,
                        Created = DateTime.Now,
                        Name = "MediaItem " + i + ".jpg",
                        State = MediaItemStates.MediaReadyToUse,
                        Metadata = new List<DbMetadata>
                        {
                            new DbMetadataString(altTextMetadata, "alt " + i),
                            new DbMetadataString(titleMetadata, "title " + i),

                            new DbMetadataString(altTextMetadata, "english alt " + i, englishLanguage),
                            new DbMetadataString(titleMetadata, "english title " + i, englishLanguage),

                            new DbMetadataString(altTextMetadata, "svensk alt " + i, swedishLanguage),
                            new DbMetadataString(titleMetadata, "svensk titel " + i, swedishLanguage),


                            new DbMetadataBoolean(favouriteMetadata, i % 2 == 0),
                            new DbMetadataDecimal(priceMetadata, 1232138.324234m),
                            new DbMetadataInteger(numberOfDownloadsMetadata, RandomUtil.GetRandomInt32()),
                            new DbMetadataDateTime(publishedDateMetadata, RandomUtil.GetRandomDateTime(new DateTime(1, 1, 1), new DateTime(9999, 12, 31))),
                            new DbMetadataLongString(descriptionMetadata, RandomUtil.GetRandomString(2000, 200)),

                            new DbMetadataString(vaultTitleMetadata, "Iptc title"),
                            new DbMetadataString(vaultCaptionMetadata, "Iptc caption"),

                            new DbMetadataInteger(imageWidthMetadata, i % 2 == 0 ? 1920 : 1600),
                            new DbMetadataInteger(imageHeightMetadata, i % 2 == 0 ? 2560 : 1200),
                        },
                        }
                    };
                    // Create has to assign MediaVersion.Id here, because the content reference
                    // loop below copies that id into VersionId.
                    MediaItemRepository.Create(mediaItem);
                    mediaItems.Add(mediaItem);

                }

                // The storage type is resolved from its assembly-qualified name. If the named
                // assembly cannot be loaded, EnsureMediaStorage throws.
                int fileStorageId = EnsureMediaStorage("QuasaRo.Core.Storage.Default.DummyMediaStorage,QuasaRo.Core.Storage");

                // Storage ids are handed out in sequence starting at 1, one per item. With three
                // items they are 1, 2 and 3, and the count starts again at 1 on every run.
                int currentFilestorageId = 1;
                foreach (var mediaItem in mediaItems)
                {
                    // Each item gets a reference in the original format. The "image/jpeg" content
                    // type matches the ".jpg" item names.
                    var mediaContentReference = new DbMediaContentReference
                    {
                        MediaFormatId = MediaFormatService.OriginalFormat.Id,
                        VersionId = mediaItem.MediaVersion.Id,
                        MediaStorageTypeId = fileStorageId,
                        ContentType = "image/jpeg",
                        MediaStorageId = currentFilestorageId++,
                        Name = mediaItem.MediaVersion.Name,
                    };
                    MediaContentRepository.Create(mediaContentReference);
                }

                // The video items use their own storage type. Their content is identified by a
                // video id string rather than by a numeric storage id.
                var youTubeStorageId = EnsureMediaStorage("QuasaRo.Core.YouTube.Storage.YouTubeMediaStorage,QuasaRo.Core.YouTube");


                // Artist, song and album values for the first video, built on the Audio
                // definitions ensured above.
                var youTubeMetadataForItem1 = new List<DbMetadata>
                {
                    new DbMetadataString(audioArtistMetadata,"Linda Sundblad"),
                    new DbMetadataString(audioSongMetadata,"Let's Dance"),
                    new DbMetadataString(audioAlbumMetadata,"Manifest")
                };
                // Both video items go into the first vault of the user's list.
                CreateYouTubeItem("Let's Dance - Linda Sundblad", youTubeMetadataForItem1, 
                                  "8TeWAJza-FQ", CurrentUser, vaults[0], youTubeStorageId);

                // The second video also carries lyrics, stored as an HTML long string with line
                // breaks marked by br tags.
                var youTubeMetadataForItem2 = new List<DbMetadata>
                {
                    new DbMetadataString(audioArtistMetadata,"Ok Go"),
                    new DbMetadataString(audioSongMetadata,"This Too Shall Pass"),
                    new DbMetadataString(audioAlbumMetadata,"Of the Blue Colour of the Sky"), 
                    new DbMetadataLongString(audioLyricsMetadata, @"<p>
You know you can't keep letting it get you down<br>
And you can't keep dragging that dead weight around<br>
Is it really all that much to lug around<br>
Better run like hell when you hit the ground<br>
<br>
When the morning comes<br>
When the morning comes<br>
<br>
Can't stop those kids from dancing but why would you want to<br>
Especially when you are already getting good?<br>
'Cause when your mind don't move then your knees don't bend<br>
But don't go blaming the kids again<br>
<br>
When the morning comes<br>
When the morning comes<br>
When the morning comes<br>
<br>
When the morning comes<br>
When the morning comes<br>
When the morning comes<br>
<br>
Let it go, this too shall pass<br>
Let it go, this too shall pass<br>
<br>
  (Let it go, this too shall pass)<br>
You know you can't keep letting it get you down<br>
No, you can't keep letting it get you down<br>
<br>
  (Let it go, this too shall pass)<br>
Oh, is it really all that much to lug around<br>
And you can't keep letting it get you down<br>
<br>
When the morning comes<br>
Oh, you can't keep letting it get you down<br>
No, you can't keep letting it get you down<br>
  (When the morning comes)<br>
<br>
Oh, you can't keep letting it get you down<br>
No, you can't keep letting it get you down<br>
  (When the morning comes)<br>
<br>
Oh, you can't keep letting it get you down<br>
No, you can't keep letting it get you down<br>
  (When the morning comes)<br>
<br>
Oh, you can't keep letting it get you down<br>
No, you can't keep letting it get you down<br>
  (When the morning comes)<br>

                                         </p>") };

                CreateYouTubeItem("OK Go - This Too Shall Pass - Rube Goldberg Machine version", youTubeMetadataForItem2,
                                  "qybUFnY7Y8w", CurrentUser, vaults[0],youTubeStorageId );



                // Each converter is registered with its priority only when no converter with that
                // type name exists, so the priority of an existing converter is left unchanged.
                EnsureConverter("QuasaRo.Core.YouTube.YouTubeConverter,QuasaRo.Core.YouTube", 999);
                EnsureConverter("QuasaRo.Core.Conversion.LeadtoolsConverter,QuasaRo.Core.Conversion", 100);
                EnsureConverter("QuasaRo.Core.Conversion.DefaultIconConverter,QuasaRo.Core.Conversion", 1);

                // This storage type is registered without being used by any of the items created
                // here.
                var sizeScaledStorageId = EnsureMediaStorage("QuasaRo.Core.Storage.SmallMediaStorage.SmallMediaStorage,QuasaRo.Core.Storage");
                // A negative id is treated as a failed registration and aborts the setup before
                // the scope is completed.
                if (sizeScaledStorageId < 0)
                {
                    throw new ApplicationException("Couldn't create smallMediaStorageType");
                }

                // Completing the scope here marks every write above as successful. Any exception
                // thrown earlier skips this call.
                ts.Complete();
            }
        }




        /// <summary>
        /// The ids of vaults where the user has FullControl come from VaultService, and the
        /// matching DbVault rows are then picked out of the repository list. They are returned in
        /// repository order, and the result is an empty list rather than null when nothing matches.
        /// </summary>
        private IList<DbVault> GetVaultsForCurrentUser()
        {
            var ids = new HashSet<int>(VaultService.GetVaultsForUser(CurrentUser, VaultRoles.FullControl, false, false).Select(v => v.Id));
            return VaultRepository.GetAll().Where(v => ids.Contains(v.VaultId)).ToList();
        }

        /// <summary>
        /// Reflection finds every type in the IRepository assembly whose direct base type is a
        /// CachedRepositoryBase&lt;&gt; instance. A CacheHelper built over the shared object cache
        /// and that type then clears the cache entries for it. Repositories that derive from
        /// CachedRepositoryBase only through an intermediate class are not matched.
        /// </summary>
        public void ClearCache()
        {
            var allTypes = typeof(IRepository).Assembly.GetTypes().Where(t => t.BaseType != null &&
                                                                              t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == typeof(CachedRepositoryBase<>))
                                                                              .ToList();
            foreach (var type in allTypes)
            {
                new CacheHelper(QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IObjectCache>(), type).Clear();
                Log.Debug("Cleared cache for " + type.FullName);
            }
        }

        /// <summary>
        /// Resolves the type name with TypeNameConverter and throws when the type cannot be loaded.
        /// It returns the id already registered for that type, or registers the name with a second
        /// argument of 1 and returns the new id.
        /// </summary>
        private int EnsureMediaStorage(string storageTypeName)
        {
            var tnc = new System.Configuration.TypeNameConverter();
            var type = tnc.ConvertFrom(storageTypeName) as Type;

            if (type == null)
                throw new QuasaRoCoreException("Cannot find type name " + storageTypeName + ". Are you missing the dll in your core environment?");

            int? fileStorageId = MediaStorageService.GetMediaStorageTypeId(type);
            if (!fileStorageId.HasValue)
            {
                return MediaStorageService.RegisterMediaStorageType(storageTypeName, 1);
            }

            return fileStorageId ?? 0;
        }

        /// <summary>
        /// Looks the converter up by its type name string and registers it with the given priority
        /// only when the lookup returns null.
        /// </summary>
        private void EnsureConverter(string converterTypeName, int priority)
        {
            var converterType = MediaConversionService.GetMediaConverterType(converterTypeName);
            if (converterType == null)
            {
                converterType = new DbMediaConverterType
                {
                    Priority = priority,
                    Type = converterTypeName,
                };
                MediaConversionService.RegisterMediaConverterType(converterType);
            }
        }


        /// <summary>
        /// Looks the language up by code and creates it when it is missing. Either way, the
        /// returned object is the one that the metadata values attach to.
        /// </summary>
        private DbLanguage EnsureLanguage(string languageCode)
        {
            DbLanguage language = LanguageRepository.Get(languageCode);
            if (language == null)
            {
                language = new DbLanguage { LanguageCode = languageCode };
                LanguageRepository.Create(language);
            }
            return language;
        }


        /// <summary>
        /// Grants the current user FullControl through an access row that has an empty claim type
        /// and the username as claim value; this is the role GetVaultsForCurrentUser filters on.
        /// The two definitions are flagged as the vault's alt-text field and title field.
        /// </summary>
        private void CreateVault(string name, DbMetadataDefinition altTextMetadata, DbMetadataDefinition titleMetadata, string description)
        {
            var vault = new DbVault
            {
                Name = name,
                Description = description,
                VaultAccess = new List<DbVaultAccess> { new DbVaultAccess { ClaimType = string.Empty, ClaimValue = CurrentUser.Username, VaultRoleId = (int)VaultRoles.FullControl } },
                MetadataDefinitions = new List<DbVaultMetadataDefinition>
                {
                    new DbVaultMetadataDefinition(altTextMetadata){IsAltText=true},
                    new DbVaultMetadataDefinition(titleMetadata){IsTitle=true}
                }
            };
            VaultRepository.Create(vault);
        }


        /// <summary>
        /// Reloads the full definition list on every call and matches on name and definition type.
        /// A newly created definition is returned as the same object that was passed to
        /// CreateMetadataDefinition.
        /// </summary>
        private DbMetadataDefinition EnsureMetadataDefinition(string name, MetadataDefinitionTypes metadataDefinitionType, MetadataTypes metadataType)
        {
            var metadataList = MetadataDefinitionService.GetAllDbMetadataDefinitions();
            var md = metadataList.FirstOrDefault(d => d.Name == name && d.MetadataDefinitionTypeId == (int)metadataDefinitionType);
            if (md == null)
            {
                md = new DbMetadataDefinition
                {
                    Name = name,
                    MetadataDefinitionType = metadataDefinitionType,
                    MetadataType = metadataType,
                };
                MetadataDefinitionService.CreateMetadataDefinition(md);
            }
            return md;
        }


        /// <summary>
        /// Creates a video item with no categories in the given vault, then adds an original-format
        /// content reference whose MediaStorageValue holds the video id and whose content type is
        /// "video/YouTube".
        /// </summary>
        private void CreateYouTubeItem(string title, ICollection<DbMetadata> metadata, string youTubeId, IUser user, DbVault vault, int youTubeStorageId)
        {
            var mediaItemYouTube = new DbMediaItem
            {
                Vault = vault,
                VaultId = vault.VaultId,
                MediaVersion = new DbMediaVersion
                {
                CreatedBy = user.Username,
                Created = DateTime.Now,
                Name = title,
                Metadata = metadata,
                State = MediaItemStates.MediaReadyToUse
                }
            };
            // The item must be created first so that its MediaVersion.Id is set before the content
            // reference copies it.
            MediaItemRepository.Create(mediaItemYouTube);

            var mediaContentReference = new DbMediaContentReference
            {
                MediaFormatId = MediaFormatService.OriginalFormat.Id,
                VersionId = mediaItemYouTube.MediaVersion.Id,
                MediaStorageTypeId = youTubeStorageId,
                Name = mediaItemYouTube.MediaVersion.Name,
                MediaStorageValue = youTubeId,
                ContentType = "video/YouTube",
                
            };
            MediaContentRepository.Create(mediaContentReference);
        }

    }
}
