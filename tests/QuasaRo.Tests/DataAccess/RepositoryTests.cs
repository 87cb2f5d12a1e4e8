using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using Xunit;

namespace QuasaRo.Tests.DataAccess
{
    /// <summary>Create, find, update and delete through the repositories the container hands out.</summary>
    [Collection("DataAccess")]
    public class RepositoryTests
    {
        public RepositoryTests(DataAccessFixture db) { Assert.True(db.Updated); }

        /// <summary>The request context audited changes are attributed to, as a background job sets it.</summary>
        static IDisposable RequestContext()
        {
            var context = new Context<SimpleOwinContext>(new SimpleOwinContext());
            OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "tester", Description = "test" });
            return context;
        }

        static T Get<T>() => IVObjectFactory.GetInstance<T>();

        [Fact]
        public void VaultWithAccessHoldsMediaItemWithMetadataVersionStateAndCategory()
        {
            var vaults = Get<IVaultRepository>();
            var vault = new DbVault { Name = "Photos" };
            vaults.Create(vault);
            vaults.AddVaultAccess(new DbVaultAccess { VaultId = vault.VaultId, ClaimType = "role", ClaimValue = "Editors", VaultRoleId = (int)VaultRoles.Contribute });
            vault.Name = "Pictures";
            vaults.UpdateVault(vault);
            Assert.Equal("Pictures", vaults.GetAll().Single(v => v.VaultId == vault.VaultId).Name);
            Assert.Contains(vaults.GetAllVaultAccess(), a => a.VaultId == vault.VaultId && a.ClaimValue == "Editors");

            var category = new DbCategory { Name = "Nature" };
            Get<ICategoryRepository>().Create(category);
            var tags = Get<IMetadataDefinitionRepository>().Find("Tags", MetadataDefinitionTypes.System);
            var items = Get<IMediaItemRepository>();
            var item = new DbMediaItem
            {
                VaultId = vault.VaultId,
                MediaVersion = new DbMediaVersion { Name = "sunset.jpg", Created = DateTime.UtcNow, CreatedBy = "tester", Metadata = new List<DbMetadata> { new DbMetadataString { MetadataDefinitionId = tags.MetadataDefinitionId, StringValue = "beach" } } }
            };
            items.Create(item);
            Get<ICategoryRepository>().SaveCategoryForMediaItem(new[] { category.CategoryId }, item.MediaItemId);
            Assert.True(Get<IMediaVersionRepository>().AddState(item.CurrentVersionId.Value, MediaItemStates.MetadataAnalyzed));

            var read = items.GetMediaItem(item.MediaItemId, true);
            Assert.Equal("sunset.jpg", read.MediaVersion.Name);
            Assert.Equal(MediaItemStates.MetadataAnalyzed, read.MediaVersion.State);
            Assert.Equal("Nature", read.Categories.Single().Name);
            Assert.Equal("beach", Get<IMetadataRepository>().Get(item.CurrentVersionId.Value, tags.MetadataDefinitionId).StringValue);
            Assert.Equal(item.MediaItemId, items.Find(new FindDbMediaItemQuery { VaultsToSearch = new[] { vault.VaultId }, MediaItemState = MediaItemStates.MetadataAnalyzed, SearchString = "beach" }).Single().MediaItemId);

            items.DeleteItems(new[] { item.MediaItemId }, true);
            Assert.Empty(items.Find(new FindDbMediaItemQuery { VaultsToSearch = new[] { vault.VaultId }, MediaItemState = MediaItemStates.MetadataAnalyzed }));
            vaults.Delete(vault.VaultId);
            Assert.DoesNotContain(vaults.GetAll(), v => v.VaultId == vault.VaultId);
        }

        [Fact]
        public void SaveMetadataSkipsAFailingChangeOfAStoredValueAndSavesTheRest()
        {
            var vault = new DbVault { Name = "Captions" };
            Get<IVaultRepository>().Create(vault);
            var tags = Get<IMetadataDefinitionRepository>().Find("Tags", MetadataDefinitionTypes.System);
            var credit = new DbMetadataDefinition { Name = "Credit", MetadataDefinitionType = MetadataDefinitionTypes.User, MetadataType = MetadataTypes.String };
            Get<IMetadataDefinitionRepository>().Create(credit);
            var item = new DbMediaItem { VaultId = vault.VaultId, MediaVersion = new DbMediaVersion { Name = "pier.jpg", Created = DateTime.UtcNow, CreatedBy = "tester", Metadata = new List<DbMetadata> { new DbMetadataString { MetadataDefinitionId = tags.MetadataDefinitionId, StringValue = "beach" } } } };
            Get<IMediaItemRepository>().Create(item);
            var versionId = item.CurrentVersionId.Value;

            // the stored tags get a text longer than its 250-character column, which fails alone
            Get<IMetadataRepository>().SaveMetadata(new List<DbMetadata>
            {
                new DbMetadataString { VersionId = versionId, MetadataDefinitionId = tags.MetadataDefinitionId, StringValue = new string('x', 300) },
                new DbMetadataString { VersionId = versionId, MetadataDefinitionId = credit.MetadataDefinitionId, StringValue = "Ada" }
            });
            Assert.Equal("beach", Get<IMetadataRepository>().Get(versionId, tags.MetadataDefinitionId).StringValue);
            Assert.Equal("Ada", Get<IMetadataRepository>().Get(versionId, credit.MetadataDefinitionId).StringValue);
        }

        [Fact]
        public void DeletedItemGoesToCleanUpOnlyWhenItsTrashTimeIsOver()
        {
            var vault = new DbVault { Name = "Trash" };
            Get<IVaultRepository>().Create(vault);
            var items = Get<IMediaItemRepository>();
            var item = new DbMediaItem { VaultId = vault.VaultId, MediaVersion = new DbMediaVersion { Name = "old.jpg", Created = DateTime.UtcNow, CreatedBy = "tester" } };
            items.Create(item);
            var contents = Get<IMediaContentRepository>();
            // the reference carries its loaded version and item, as the conversion service builds it
            contents.Create(new DbMediaContentReference(Get<IMediaVersionRepository>().Get(item.CurrentVersionId.Value, true), 1));

            items.DeleteItems(new[] { item.MediaItemId }, false);
            Assert.DoesNotContain(contents.GetAllContentReferencesMarkedForDelete(), d => d.MediaItemId == item.MediaItemId);
            items.QueueForCleanup(item.MediaItemId);
            var version = contents.GetAllContentReferencesMarkedForDelete().Single(d => d.MediaItemId == item.MediaItemId).Versions.Single();
            Assert.Equal(item.CurrentVersionId, version.VersionId);
            Assert.Single(version.MediaContentReferences);
        }

        [Fact]
        public void MediaFormatIsStoredFoundAndListed()
        {
            var formats = Get<IMediaFormatRepository>();
            var format = new DbMediaFormat { Name = "Thumb200", TypeId = 1, Data = "{\"Width\":200}", LastModified = DateTime.UtcNow, Hash = "thumb200" };
            formats.Store(format);
            Assert.NotEqual(0, format.Id);
            Assert.Equal(format.Id, formats.Find(new DbMediaFormat { Name = "Thumb200", TypeId = 1, Hash = "thumb200", Data = format.Data }).Id);
            Assert.Contains(formats.GetAll(null), f => f.Id == format.Id && f.Name == "Thumb200");
        }

        [Fact]
        public void StorageTypesAreListedHighestPriorityFirst()
        {
            var storages = Get<IMediaContentRepository>();
            var low = storages.RegisterMediaStorageType("Test.LowStorage,Test", 2);
            var high = storages.RegisterMediaStorageType("Test.HighStorage,Test", 7);
            try
            {
                var ids = storages.GetAllStorageTypes().Select(s => s.MediaStorageTypeId).Where(id => id == low || id == high);
                Assert.Equal(new[] { high, low }, ids);
            }
            finally
            {
                storages.UnregisterMediaStorageType(low);
                storages.UnregisterMediaStorageType(high);
            }
        }

        [Fact]
        public void AgreementChangesAreWrittenToAuditHistory()
        {
            using (RequestContext())
            {
                var agreements = Get<IAgreementRepository>();
                var agreement = new DbAgreement { AgreementIdentifier = "A-1", Comment = "model release", DateCreated = DateTime.UtcNow, ValidToDate = DateTime.UtcNow.AddDays(30) };
                agreements.Create(agreement);
                agreement.Comment = "signed";
                agreements.Update(agreement);
                Assert.Equal("signed", agreements.GetById(agreement.Id).Comment);
                Assert.Contains(agreements.Find(new AgreementQuery { SearchTerm = "A-1", ValidDateFilter = ValidToDateFilter.ValidSet }), a => a.Id == agreement.Id);
                agreements.Delete(agreement.Id);
                Assert.Null(agreements.GetById(agreement.Id));

                var history = Get<IAuditHistoryRepository>().GetHistoryAsync(AuditHistoryRequest.Create<DbAgreement>(agreement.Id)).Result;
                Assert.True(history.Count >= 2);
            }
        }

        [Fact]
        public void ConsentUserAgreesToConsentAgreement()
        {
            using (RequestContext())
            {
                var users = Get<IConsentUserRepository>();
                var user = new DbConsentUser { FirstName = "Ada", LastName = "L", Email = "ada@example.org" };
                users.Create(user);
                var agreement = new DbConsentAgreement { Name = "Portrait" };
                Get<IConsentAgreementRepository>().Create(agreement);
                var userAgreements = Get<IConsentUserAgreementRepository>();
                Assert.True(userAgreements.CreateAsync(new DbConsentUserAgreement { ConsentUserId = user.Id, ConsentAgreementId = agreement.Id, Status = ConsentStatus.NotSet, DateCreated = DateTimeOffset.UtcNow }).Result);
                userAgreements.UpdateStateAsync(user.Id, agreement.Id, ConsentStatus.Agreed).Wait();

                Assert.Equal(ConsentStatus.Agreed, userAgreements.GetByConsentUser(user.Id).Single().Status);
                Assert.Equal(user.Id, users.GetByEmailAsync("ada@example.org").Result.Id);
                Assert.Contains(users.GetByState(ConsentStatus.Agreed), u => u.Id == user.Id);
            }
        }

        [Fact]
        public void OAuthAccessTokenIsRegisteredReadAndUnregistered()
        {
            var tokens = Get<IOAuthAccessTokenRepository>();
            var token = tokens.RegisterAuthenticationTicket(new TicketEntry("ticket-1", TimeSpan.FromMinutes(5)));
            Assert.Equal("ticket-1", tokens.GetRegisteredAuthenticationTicket(token.AccessToken).AuthTicket);
            tokens.UnregisterAccessToken(token.AccessToken);
            Assert.Null(tokens.GetRegisteredAuthenticationTicket(token.AccessToken));
        }

        [Fact]
        public void QueuedOperationIsHandedOutOnce()
        {
            var queue = Get<IQueuedOperationRepository>();
            queue.Create(new DbQueuedOperation { Operation = QueuedOperations.ReindexAssetsByCategory, Argument = "7" });
            var next = queue.GetNextUpdate(TimeSpan.FromMinutes(10));
            Assert.Equal("7", next.Argument);
            // it was marked started, so it is not due again before the timeout
            Assert.Null(queue.GetNextUpdate(TimeSpan.FromMinutes(10)));
            Assert.True(queue.Delete(next.Id));

            // an operation the priority list does not name has the lowest priority, and a delay keeps it there
            var delayed = queue.Create(QueuedOperations.ReindexAssetsByCategory, "8", null, true);
            Assert.Equal(int.MaxValue, queue.GetById(delayed).Priority);
            Assert.True(queue.Delete(delayed));
        }

        [Fact]
        public void BatchJobStatusAndApplicationSettingsAreStored()
        {
            var jobs = Get<IBatchJobRepository>();
            var job = new DbBatchJob { Type = "TestJob", Status = BatchJobStatus.NotStarted };
            jobs.Create(job);
            jobs.UpdateStatus(job.Id, "half way", 50, BatchJobStatus.Running);
            var stored = jobs.GetJobs(BatchJobStatus.Running, "TestJob").Single();
            Assert.Equal(50, stored.Progress);
            Assert.Equal("half way", stored.Message);

            var settings = Get<IDbApplicationSettingsHelper>();
            settings.SetupCompleted = true;
            settings.Clear();
            Assert.True(settings.SetupCompleted);
        }
    }
}
