using System;
using System.Collections.Generic;
using System.Security.Claims;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using OAuthAuthorizationToken = QuasaRo.Core.Common.Data.OAuthAuthorizationToken;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Util;
using Xunit;
using IClientIdentityService = QuasaRo.Core.Common.Services.IClientIdentityService;
using IOAuthService = QuasaRo.Core.Common.Services.IOAuthService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class ClientIdentityAndOAuthTests
    {
        readonly ServiceFixture _f;

        public ClientIdentityAndOAuthTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void ClientIsLookedUpBySecretAndAUserGrantsItAccessByPin()
        {
            var clients = _f.Service<IClientIdentityService>();
            clients.Create(new ClientIdentity { Id = "gallery-app", Password = "s3cret", ApplicationName = "Gallery" });
            Assert.Equal("Gallery", clients.LookupIdentity("gallery-app", "s3cret").ApplicationName);
            Assert.Null(clients.LookupIdentity("gallery-app", "wrong"));

            // the pin flow: the app shows a pin, the signed-in user approves it, the app reads the code
            var oauth = _f.Service<IOAuthService>();
            var pin = oauth.RegisterPinCode("gallery-app");
            Assert.Equal(OAuthAuthorizationState.Tentative, oauth.GetAuthorizationInfo(pin).State);
            var claims = new List<ClaimInfo> { new ClaimInfo(ClaimTypes.Name, "anna") };
            var code = oauth.RegisterAuthorizationToken(new OAuthAuthorizationToken { ClientId = "gallery-app", PinCode = pin, Claims = claims });
            var info = oauth.GetAuthorizationInfo(pin);
            Assert.Equal(OAuthAuthorizationState.Granted, info.State);
            Assert.Equal(code, info.Code);
            Assert.Equal("gallery-app", oauth.GetClientIdByPin(pin));

            // the token endpoint keeps one refresh token per client and user
            var refresh = oauth.EnsureRefreshToken("gallery-app", new IdentityTicket { Claims = claims }, DateTime.UtcNow.AddDays(1));
            Assert.Equal(refresh.RefreshToken, oauth.EnsureRefreshToken("gallery-app", new IdentityTicket { Claims = claims }, null).RefreshToken);
            Assert.True(oauth.HasUserAllowedClientAccess("anna", "gallery-app"));
            oauth.Delete("gallery-app", "anna");
            Assert.False(oauth.HasUserAllowedClientAccess("anna", "gallery-app"));

            clients.Delete("gallery-app");
            Assert.Null(clients.LookupIdentity("gallery-app", "s3cret"));
        }

        [Fact]
        public void SecretsAreHashedWithManyRoundsAndSecretsHashedBeforeStillValidate()
        {
            var hash = PasswordUtil.CreateHash("s3cret");
            Assert.True(int.Parse(hash.Split(':')[0]) >= 100000);
            Assert.True(PasswordUtil.ValidatePassword("s3cret", hash));
            // a hash stored by an existing installation (1000 rounds) still reads
            Assert.True(PasswordUtil.ValidatePassword("s3cret", "1000:v3/9fXOqSSlvZXgg1xPnrBDhGtJlDTNr:jhr7/71jZ2JfpKKzEt30fwIwN02PSdZW"));
        }

        [Fact]
        public void TwoCodesGrantedBeforeEitherIsExchangedAreEachTheirOwn()
        {
            // the code flow's authorizations carry no pin; each must get a row of its own
            var oauth = _f.Service<IOAuthService>();
            var first = oauth.RegisterAuthorizationToken(new OAuthAuthorizationToken { ClientId = "code-app", RedirectUri = "https://a.example/cb", Claims = new List<ClaimInfo> { new ClaimInfo(ClaimTypes.Name, "anna") } });
            var second = oauth.RegisterAuthorizationToken(new OAuthAuthorizationToken { ClientId = "code-app", RedirectUri = "https://a.example/cb", Claims = new List<ClaimInfo> { new ClaimInfo(ClaimTypes.Name, "bert") } });
            Assert.NotEqual(first, second);
            // what the token endpoint's code provider reads back when each code is exchanged
            var codes = IVObjectFactory.GetInstance<IOAuthAuthorizationTokenRepository>();
            Assert.Contains("anna", codes.GetByToken(first).Data);
            Assert.Contains("bert", codes.GetByToken(second).Data);
        }
    }
}
