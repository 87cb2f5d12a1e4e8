using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lib;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaService = QuasaRo.Common.Services.IMediaService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class AgreementTests
    {
        readonly ServiceFixture _f;

        public AgreementTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void AgreementOnAnItemIsFoundAndAudited()
        {
            // the web host gives each request its operation context, which the audit rows carry
            using (new Context<SimpleOwinContext>(new SimpleOwinContext()))
            {
                OwinContextObject.Set(new RequestOperationContext { ClientIp = "127.0.0.1", Username = "editor", Description = "test" });
                var agreements = _f.Service<IAgreementService>();
                var item = _f.NewMediaItem("Agreed");
                var agreement = agreements.Save(new Agreement { AgreementIdentifier = "Model release 7", LegalBasis = LegalBasis.Consent });
                agreements.SetMediaItemAgreements(item.Id, new[] { agreement.Id });

                Assert.Equal(agreement.Id, Assert.Single(agreements.Find(new AgreementQuery { MediaItemId = item.Id })).Id);
                Assert.Single(_f.Service<IMediaService>().Find(new MediaItemQuery { Filter = new MediaItemFilter { Id = new[] { item.Id }, AgreementId = new[] { agreement.Id } } }));

                var history = _f.Service<IAuditHistoryService>();
                var created = Assert.Single(history.GetHistoryAsync<DbAgreement>(AuditHistoryRequest.Create<DbAgreement>(agreement.Id)).Result);
                Assert.Equal("Model release 7", created.NewData.AgreementIdentifier);
                Assert.Equal("editor", created.ChangedByUsername);
                Assert.NotEmpty(history.GetHistoryAsync<DbMediaItemAgreement>(AuditHistoryRequest.Create<DbMediaItemAgreement>(item.Id, agreement.Id)).Result);

                agreements.Delete(agreement.Id);
                Assert.Null(agreements.GetById(agreement.Id));

                // deleting an agreement answers the items it was linked to, which the service re-indexes
                var second = agreements.Save(new Agreement { AgreementIdentifier = "Model release 8", LegalBasis = LegalBasis.Consent });
                agreements.SetMediaItemAgreements(item.Id, new[] { second.Id });
                Assert.Equal(new[] { item.Id }, IVObjectFactory.GetInstance<IAgreementRepository>().Delete(second.Id));
            }
        }
    }
}
