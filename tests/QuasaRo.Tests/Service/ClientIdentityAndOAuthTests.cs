using System;
using System.Collections.Generic;
using System.Security.Claims;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using OAuthAuthorizationToken = QuasaRo.Core.Common.Data.OAuthAuthorizationToken;
using QuasaRo.Core.Common.Security.OAuth;
using QuasaRo.Tests.DataAccess;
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
    }
}
