using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Owin;
using QuasaRo.Tests.SqlServer;
using QuasaRo.Web;
using QuasaRo.Web.Security;
using QuasaRo.Web.Security.Identity;
using Xunit;

namespace QuasaRo.Tests.WebSecurity
{
    /// <summary>
    /// The Identity tables made by the program's own ApplicationDbContext.Upgrade on the SQL Server stand-in. The
    /// program finds its "Database" connection in web.config; here EF's default connection factory points that
    /// name at the stand-in.
    /// </summary>
    public sealed class IdentityDatabaseFixture : IDisposable
    {
        readonly SqlServerFixture _server = new SqlServerFixture();

        public IdentityDatabaseFixture()
        {
            QuasaRo.Tests.DataAccess.DataAccessFixture.UseCoreEfConfiguration();
            // the program's "Database" connection string, which ApplicationDbContext reads by name
            System.Configuration.ConfigurationManager.ConnectionStrings.Remove("Database");
            System.Configuration.ConfigurationManager.ConnectionStrings.Add(new System.Configuration.ConnectionStringSettings("Database", _server.ConnectionString, "System.Data.SqlClient"));
            ApplicationDbContext.Upgrade();
        }

        public void Dispose()
        {
            System.Configuration.ConfigurationManager.ConnectionStrings.Remove("Database");
            _server.Dispose();
        }
    }

    [Collection("WebSecurity")]
    public class IdentitySecurityManagerTests : IClassFixture<IdentityDatabaseFixture>
    {
        readonly IdentitySecurityManager _manager = new IdentitySecurityManager();

        public IdentitySecurityManagerTests(IdentityDatabaseFixture database)
        {
            new SecurityManagerFactoryTests(); // bootstraps the core as the web application does
            _manager.Initialize(null);
        }

        /// <summary>Runs body as the end of an OWIN pipeline set up by the manager's ConfigureAuth.</summary>
        async Task<IOwinContext> InRequest(Func<IOwinContext, Task> body, string cookie = null)
        {
            var app = new AppBuilder();
            _manager.ConfigureAuth(app);
            app.Run(body);
            var appFunc = (Func<IDictionary<string, object>, Task>)app.Build(typeof(Func<IDictionary<string, object>, Task>));
            var context = new OwinContext();
            if (cookie != null)
                context.Request.Headers["Cookie"] = cookie;
            await appFunc(context.Environment);
            return context;
        }

        /// <summary>The System.Web context of an OWIN request, as the OWIN host under System.Web links them.</summary>
        static HttpContextBase SystemWebContext(IOwinContext ctx)
        {
            var http = new HttpContextWrapper(new HttpContext(new HttpRequest("", "https://localhost/", ""), new HttpResponse(TextWriter.Null)));
            http.Items["owin.Environment"] = ctx.Environment;
            return http;
        }

        class Login : ILoginModel
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string ReturnUrl => "/";
            public bool RememberMe => false;
        }

        [Fact]
        public async Task LocalUser_IsCreatedValidatedChangesPasswordAndGetsAndLosesARole()
        {
            await InRequest(async ctx =>
            {
                var users = _manager.GetUserManager(ctx);
                var created = await users.CreateUserAsync("anna", "Secret-1", "anna@quasaro.test", true);
                Assert.True(created.Succeeded, string.Join(", ", created.Errors ?? new string[0]));
                var id = created.User.Id;

                Assert.Equal(ValidateUserStatus.Ok, (await users.ValidateUserAsync("anna", "Secret-1")).Status);
                Assert.Equal(ValidateUserStatus.LoginFailed, (await users.ValidateUserAsync("anna", "secret-1")).Status);

                Assert.True((await users.ChangePasswordAsync(id, "Secret-1", "Secret-2")).Succeeded);
                Assert.Equal(ValidateUserStatus.LoginFailed, (await users.ValidateUserAsync("anna", "Secret-1")).Status);
                Assert.Equal(ValidateUserStatus.Ok, (await users.ValidateUserAsync("anna", "Secret-2")).Status);

                ILocalRoleManager roles = ctx.Get<ApplicationRoleManager>();
                await roles.CreateRoleAsync("Editors");
                var role = (await roles.GetAllRolesAsync()).Single(r => r.Name == "Editors");
                await roles.AddUserToRolesAsync(id, new[] { role.Id });
                Assert.Equal(new[] { "Editors" }, await users.GetRolesForUserAsync("anna"));
                await roles.RemoveUserFromRolesAsync(id, new[] { role.Id });
                Assert.Empty(await users.GetRolesForUserAsync("anna"));
            });
        }

        [Fact]
        public async Task UnapprovedOrLockedOutUser_IsRefusedEvenWithTheRightPassword()
        {
            await InRequest(async ctx =>
            {
                var users = _manager.GetUserManager(ctx);
                var created = await users.CreateUserAsync("bert", "Secret-1", "bert@quasaro.test", false);
                Assert.True(created.Succeeded, string.Join(", ", created.Errors ?? new string[0]));
                Assert.Equal(ValidateUserStatus.AccountIsNotApproved, (await users.ValidateUserAsync("bert", "Secret-1")).Status);

                await users.SetIsApprovedAsync(created.User.Id, true);
                await users.SetLockedOutAsync(created.User.Id, true);
                Assert.Equal(ValidateUserStatus.AccountLockedOut, (await users.ValidateUserAsync("bert", "Secret-1")).Status);
            });
        }

        [Fact]
        public async Task IdentitySearch_FindsLocalUsersRolesAndVirtualGroups()
        {
            await InRequest(async ctx =>
            {
                var created = await _manager.GetUserManager(ctx).CreateUserAsync("evert", "Secret-1", "evert@quasaro.test", true);
                await ((ILocalRoleManager)ctx.Get<ApplicationRoleManager>()).CreateRoleAsync("Evaluators");

                var found = await ctx.Get<IIdentityDescriptorService>().FindIdentitiesAsync("ev*", 10);

                Assert.Contains(found, d => d.ClaimType == ClaimTypes.NameIdentifier && d.ClaimValue == created.User.Id);
                Assert.Contains(found, d => d.ClaimType == ClaimTypes.Role && d.ClaimValue == "Evaluators");
                Assert.Contains(found, d => d.DisplayName == "Everyone");
            });
        }

        [Fact]
        public async Task Login_SetsTheCookieThatSignsTheUserInOnTheNextRequest_AndAWrongPasswordIsRefused()
        {
            await InRequest(async ctx => await _manager.GetUserManager(ctx).CreateUserAsync("frida", "Secret-1", "frida@quasaro.test", true));

            var refused = await Assert.ThrowsAsync<FormInputException>(() =>
                InRequest(ctx => _manager.LoginAsync(SystemWebContext(ctx), new Login { Username = "frida", Password = "wrong" })));
            Assert.Equal("Invalid username or password.", refused.Message);

            var login = await InRequest(ctx => _manager.LoginAsync(SystemWebContext(ctx), new Login { Username = "frida", Password = "Secret-1" }));
            var cookie = login.Response.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("Iv.identity.v5.18="));

            ClaimsPrincipal user = null;
            await InRequest(ctx => { user = ctx.Authentication.User; return Task.CompletedTask; }, cookie.Split(';')[0]);
            Assert.Equal("frida", user.Identity.Name);
            Assert.True(user.HasClaim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
        }
    }
}
