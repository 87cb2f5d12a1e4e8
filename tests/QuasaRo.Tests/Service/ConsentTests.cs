using System.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuasaRo.Abstractions;
using QuasaRo.Client.Extensions.DependencyInjection;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Web.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Scheduler.Hangfire;
using QuasaRo.Core.Service;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Tests.DataAccess;
using Xunit;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class ConsentTests
    {
        readonly ServiceFixture _f;
        readonly DataAccessFixture _db;

        public ConsentTests(DataAccessFixture db)
        {
            _f = new ServiceFixture(db);
            _db = db;
            // what the web host does at start: its service provider (with its upload rules), the job engine
            if (QuasaRoHostUtil.Services == null)
            {
                var services = new ServiceCollection();
                services.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(new ConfigurationBuilder().Build());
                services.AddQuasaRoCommonWeb();
                services.AddQuasaRoClient();
                services.AddSingleton<IAllowedFileCheckHelper>(new AnyFileAllowed());
                services.BuildServiceProvider().BootstrapQuasaRoCore();
            }
            IVObjectFactory.Container.Configure(x => x.For<IScheduledJobEngine>().Use(new HangfireScheduledJobEngine()));
        }

        /// <summary>The web host's upload rules, which allow any file unless configured.</summary>
        sealed class AnyFileAllowed : IAllowedFileCheckHelper
        {
            public bool IsAllowed(string fileName, string contentType) => true;
        }

        /// <summary>
        /// A consent agreement a person has not yet answered, on a published item: the consent
        /// report counts the item as used without consent given (not as expired or denied).
        /// </summary>
        [Fact]
        public void PublishedItemWithConsentNotGivenIsReported()
        {
            using (new Context<SimpleOwinContext>(new SimpleOwinContext()))
            {
                OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "editor", Description = "test" });
                var agreements = _f.Service<IConsentAgreementService>();
                var agreement = agreements.CreateAsync(new ConsentAgreement { Name = "Photo consent" }).Result;
                Assert.Contains(agreements.ListAsync().Result, a => a.Id == agreement.Id);
                var person = _f.Service<IConsentUserService>().CreateAsync(new ConsentUser { FirstName = "Ada", LastName = "L", Email = "ada@example.org" }).Result;
                var item = _f.NewMediaItem("Portrait");

                var consents = _f.Service<IConsentUserAgreementService>();
                consents.SetConsentAgreementStateAsync(item.Id, person.Id, new[] { new ConsentAgreementState { ConsentAgreementId = agreement.Id } }).Wait();
                Assert.Equal(ConsentStatus.NotSet, Assert.Single(consents.GetByMediaItemAsync(item.Id).Result).Status);
                Assert.True(agreements.GetAsync(agreement.Id).Result.Locked); // in use, so no longer changed

                // the item was published earlier (its original handed out to a site)
                var app = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
                var original = _f.Service<IMediaContentService>().GetOriginalMediaContentReference(item.MediaVersion.Id);
                _db.Scalar("INSERT INTO PublishedMediaContentReferences (PublishedMediaContentReferenceId, MediaContentReferenceId, PublishingSourceId) VALUES (@id, @reference, @source)",
                    new SqlParameter("@id", "consentreport" + item.Id), new SqlParameter("@reference", original.MediaContentReferenceId), new SqlParameter("@source", app.EnsurePublishingSource("localhost")));

                var report = new ConsentReportHelper(app, IVObjectFactory.GetInstance<IMediaItemRepository>()).GenerateConsentReportDataAsync().Result;
                Assert.Contains(item.Id, report.ItemsWithNoSetConsent.Keys);
                Assert.DoesNotContain(item.Id, report.ItemsWithExpiredConsent.Keys);
                Assert.DoesNotContain(item.Id, report.ItemsWithDisagreedConsent.Keys);
            }
        }

        /// <summary>
        /// A person's agreement set on an item shows in the item's consent states at once, though
        /// the states had been read before.
        /// </summary>
        [Fact]
        public void AgreementSetOnAnItemShowsInItsStatesAtOnce()
        {
            using (new Context<SimpleOwinContext>(new SimpleOwinContext()))
            {
                OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "editor", Description = "test" });
                var agreement = _f.Service<IConsentAgreementService>().CreateAsync(new ConsentAgreement { Name = "Video consent" }).Result;
                var person = _f.Service<IConsentUserService>().CreateAsync(new ConsentUser { FirstName = "Bo", LastName = "K", Email = "bo@example.org" }).Result;
                var item = _f.NewMediaItem("Interview");
                var consents = _f.Service<IConsentUserAgreementService>();
                Assert.Empty(consents.GetConsentAgreementStates(item.Id, person.Id).Result);

                consents.SetConsentAgreementStateAsync(item.Id, person.Id, new[] { new ConsentAgreementState { ConsentAgreementId = agreement.Id } }).Wait();
                Assert.True(Assert.Single(consents.GetConsentAgreementStates(item.Id, person.Id).Result).Selected);
            }
        }
    }
}
