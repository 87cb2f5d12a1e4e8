using System;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaFormatService = QuasaRo.Core.Common.Services.IMediaFormatService;

namespace QuasaRo.Tests.Service
{
    /// <summary>
    /// Writes reach the process's caches at once (through CacheEventHub), not after a restart.
    /// </summary>
    [Collection("DataAccess")]
    public class CacheEventTests
    {
        readonly ServiceFixture _f;

        public CacheEventTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void AGlobalRoleStoredThroughTheServiceHoldsAtOnce()
        {
            var cache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
            var client = "client-" + Guid.NewGuid().ToString("N");
            Assert.Equal(GlobalRoles.None, cache.GlobalRoleHelper.GetRolesForUser(new User(client)));

            var roles = _f.Service<IGlobalRoleIdentityService>();
            roles.Store(new GlobalRoleIdentity { ClaimType = "", ClaimValue = client, Roles = GlobalRoles.Administrator });
            Assert.Equal(GlobalRoles.Administrator, cache.GlobalRoleHelper.GetRolesForUser(new User(client)));

            // no roles deletes the assignment
            roles.Store(new GlobalRoleIdentity { ClaimType = "", ClaimValue = client, Roles = GlobalRoles.None });
            Assert.Equal(GlobalRoles.None, cache.GlobalRoleHelper.GetRolesForUser(new User(client)));
        }

        [Fact]
        public void ADeletedFormatLeavesTheFormatListAtOnce()
        {
            var formats = _f.Service<IMediaFormatService>();
            Assert.NotNull(formats.OriginalFormat); // a format that stays, as in a running installation
            var name = "Gone" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var all = new MediaFormatQuery { Filter = new MediaFormatFilter { Format = new MediaFormatBase { Name = name } } };
            Assert.Empty(formats.Find(all)); // the list read once before the store, then within a minute again
            var stored = formats.Store(new ImageFormat { Name = name, Width = 321, Height = 123 });
            Assert.Single(formats.Find(all));

            // the shared list status as a process that has stored no format since it started has it
            new CoreCacheHelper(IVObjectFactory.GetInstance<IMediaFormatRepository>().GetType()).Remove("LocalCacheStatus");
            formats.Delete(stored.Id);
            Assert.Empty(formats.Find(all));
        }

        [Fact]
        public void AConsentMailTemplateSavedAndRemovedHoldsAtOnce()
        {
            var settings = _f.Service<IConsentSettingsService>();
            var type = ConsentAgreementMailTemplateTypes.ConsentLoginRenewal;
            var standard = settings.GetMailTemplate(type).Subject; // the templates as mails have read them
            var subject = "Sign in again " + Guid.NewGuid().ToString("N");

            settings.SaveMailTemplateAsync(type, new ConsentAgreementMailTemplate { Subject = subject, Body = "b", ButtonText = "t" }).Wait();
            Assert.Equal(subject, settings.GetMailTemplate(type).Subject);
            settings.SaveMailTemplateAsync(type, null).Wait();
            Assert.Equal(standard, settings.GetMailTemplate(type).Subject);
        }
    }
}
