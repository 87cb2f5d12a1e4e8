using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Web.Providers;
using System.Web.Security;
using QuasaRo.Tests.SqlServer;
using QuasaRo.Web.Security;
using Xunit;

namespace QuasaRo.Tests.WebSecurity
{
    /// <summary>
    /// The Universal Providers tables on the SQL Server stand-in. web.config would name their connection; here
    /// a "Membership" connection string is added at run time, as the stand-in's port is only known then.
    /// </summary>
    public sealed class MembershipDatabaseFixture : IDisposable
    {
        readonly SqlServerFixture _server = new SqlServerFixture();

        public MembershipDatabaseFixture()
        {
            // Under Mono System.Web puts its own configuration system in place on first use; the connection
            // string goes into that one.
            Assert.NotNull(Membership.HashAlgorithmType);
            var connectionStrings = ConfigurationManager.ConnectionStrings;
            typeof(ConfigurationElement).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(f => f.Name == "_bReadOnly" || f.Name == "readOnly")
                .SetValue(connectionStrings, false);
            connectionStrings.Add(new ConnectionStringSettings("Membership", _server.ConnectionString));
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    [Collection("WebSecurity")]
    public class ReadOnlyDefaultMembershipProviderTests : IClassFixture<MembershipDatabaseFixture>
    {
        static NameValueCollection Config() => new NameValueCollection { { "connectionStringName", "Membership" }, { "applicationName", "/" } };

        [Fact]
        public void ChecksPasswordsTheDefaultProviderStored_AndRefusesWrites()
        {
            var writer = new DefaultMembershipProvider();
            writer.Initialize("Default", Config());
            writer.CreateUser("dora", "Secret-1", "dora@quasaro.test", null, null, true, null, out var status);
            Assert.Equal(MembershipCreateStatus.Success, status);

            var readOnly = new ReadOnlyDefaultMembershipProvider();
            readOnly.Initialize("ReadOnly", Config());

            Assert.True(readOnly.ValidateUser("dora", "Secret-1"));
            Assert.False(readOnly.ValidateUser("dora", "Secret-2"));
            Assert.False(readOnly.ValidateUser("nobody", "Secret-1"));
            Assert.Throws<NotSupportedException>(() => readOnly.ChangePassword("dora", "Secret-1", "Secret-3"));
        }
    }
}
