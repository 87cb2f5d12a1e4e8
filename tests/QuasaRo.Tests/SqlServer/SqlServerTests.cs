using System;
using System.Data;
using System.Data.SqlClient;
using System.Transactions;
using Xunit;

namespace QuasaRo.Tests.SqlServer
{
    /// <summary>Mono's System.Data.SqlClient against the SQL Server stand-in.</summary>
    public class SqlServerTests : IClassFixture<SqlServerFixture>
    {
        readonly SqlServerFixture _server;

        public SqlServerTests(SqlServerFixture server) { _server = server; }

        SqlConnection Open()
        {
            var c = new SqlConnection(_server.ConnectionString);
            c.Open();
            return c;
        }

        static void Exec(SqlConnection c, string sql, SqlTransaction tx = null) { using (var cmd = new SqlCommand(sql, c, tx)) cmd.ExecuteNonQuery(); }

        static object Scalar(SqlConnection c, string sql) { using (var cmd = new SqlCommand(sql, c)) return cmd.ExecuteScalar(); }

        static string CreateTable(SqlConnection c)
        {
            var name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Exec(c, $@"CREATE TABLE [dbo].[{name}](
    [Id] [int] IDENTITY(1,1) NOT NULL,
    [Name] [nvarchar](50) NOT NULL,
    [Created] [datetime] NULL,
    [Enabled] [bit] NOT NULL CONSTRAINT [DF_{name}_Enabled] DEFAULT ((0)),
    [Key] [uniqueidentifier] NULL,
    [Amount] [decimal](19, 9) NULL,
 CONSTRAINT [PK_{name}] PRIMARY KEY CLUSTERED ([Id] ASC) WITH (PAD_INDEX = OFF) ON [PRIMARY]
) ON [PRIMARY]");
            return name;
        }

        [Fact]
        public void ParameterisedInsertReadsBackTypedValues()
        {
            using (var c = Open())
            {
                var t = CreateTable(c);
                var key = Guid.NewGuid();
                int id;
                using (var cmd = new SqlCommand($"INSERT [dbo].[{t}]([Name], [Created], [Enabled], [Key], [Amount]) VALUES (@0, @1, @2, @3, @4)\r\nSELECT [Id] FROM [dbo].[{t}] WHERE @@ROWCOUNT > 0 AND [Id] = scope_identity()", c))
                {
                    cmd.Parameters.AddWithValue("@0", "first");
                    cmd.Parameters.AddWithValue("@1", new DateTime(2024, 2, 3, 4, 5, 6));
                    cmd.Parameters.AddWithValue("@2", true);
                    cmd.Parameters.AddWithValue("@3", key);
                    cmd.Parameters.AddWithValue("@4", 12.5m);
                    id = (int)cmd.ExecuteScalar();
                }
                using (var cmd = new SqlCommand($"SELECT TOP (1) [Id], [Name], [Created], [Enabled], [Key], [Amount] FROM [dbo].[{t}] WITH (NOLOCK) WHERE [Name] = N'FIRST'", c))
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(id, r.GetInt32(0));
                    Assert.Equal("first", r.GetString(1));
                    Assert.Equal(new DateTime(2024, 2, 3, 4, 5, 6), r.GetDateTime(2));
                    Assert.True(r.GetBoolean(3));
                    Assert.Equal(key, r.GetGuid(4));
                    Assert.Equal(12.5m, r.GetDecimal(5));
                }
            }
        }

        [Fact]
        public void RolledBackTransactionLeavesNoRow()
        {
            using (var c = Open())
            {
                var t = CreateTable(c);
                using (var tx = c.BeginTransaction())
                {
                    Exec(c, $"INSERT INTO {t}(Name) VALUES ('gone')", tx);
                    tx.Rollback();
                }
                Assert.Equal(0, (int)Scalar(c, $"SELECT COUNT(*) FROM {t}"));
            }
        }

        [Fact]
        public void TransactionScopeCommitsOnComplete()
        {
            string t;
            using (var c = Open()) t = CreateTable(c);
            using (var c = new SqlConnection(_server.ConnectionString))
            {
                var scope = new TransactionScope();
                c.Open();
                Exec(c, $"INSERT INTO {t}(Name) VALUES ('scoped')");
                scope.Complete();
                try { scope.Dispose(); }
                // Mono's SqlDelegatedTransaction disposes its own enlistment after the server has committed.
                catch (ObjectDisposedException) { }
                catch (TransactionAbortedException e) when (e.InnerException is ObjectDisposedException) { }
            }
            using (var c = Open()) Assert.Equal(1, (int)Scalar(c, $"SELECT COUNT(*) FROM {t} WHERE Name = 'scoped'"));
        }

        [Fact]
        public void BulkCopyInsertsRows()
        {
            using (var c = Open())
            {
                var t = CreateTable(c);
                var table = new DataTable();
                table.Columns.Add("Name", typeof(string));
                table.Columns.Add("Enabled", typeof(bool));
                for (var i = 0; i < 3; i++) table.Rows.Add("bulk" + i, i % 2 == 0);
                using (var bulk = new SqlBulkCopy(c) { DestinationTableName = "dbo." + t })
                {
                    bulk.ColumnMappings.Add("Name", "Name");
                    bulk.ColumnMappings.Add("Enabled", "Enabled");
                    bulk.WriteToServer(table);
                }
                Assert.Equal(2, (int)Scalar(c, $"SELECT COUNT(*) FROM {t} WHERE Enabled = 1 AND Name LIKE 'bulk%'"));
            }
        }

        [Fact]
        public void DuplicateKeyCarriesErrorNumber2627()
        {
            using (var c = Open())
            {
                var t = CreateTable(c);
                Exec(c, $"SET IDENTITY_INSERT {t} ON");
                Exec(c, $"INSERT INTO {t}(Id, Name) VALUES (1, 'a')");
                var e = Assert.Throws<SqlException>(() => Exec(c, $"INSERT INTO {t}(Id, Name) VALUES (1, 'b')"));
                Assert.Equal(2627, e.Number);
            }
        }

        [Fact]
        public void OuterApplyTakesTheFirstMatchOrNull()
        {
            using (var c = Open())
            {
                string outer = CreateTable(c), inner = CreateTable(c);
                Exec(c, $"INSERT INTO {outer}(Name) VALUES ('x'), ('y'); INSERT INTO {inner}(Name, Amount) VALUES ('x', 1), ('x', 2)");
                using (var cmd = new SqlCommand($"SELECT [a].[Name], [l].[Amount] FROM [dbo].[{outer}] AS [a] OUTER APPLY (SELECT TOP (1) [b].[Amount] AS [Amount] FROM [dbo].[{inner}] AS [b] WHERE [b].[Name] = [a].[Name] ORDER BY [b].[Amount] DESC) AS [l] ORDER BY [a].[Name]", c))
                using (var r = cmd.ExecuteReader())
                {
                    Assert.True(r.Read()); Assert.Equal(2m, r.GetDecimal(1));
                    Assert.True(r.Read()); Assert.True(r.IsDBNull(1));
                }
            }
        }

        [Fact]
        public void UpdateSettingOnlyAVariableTouchesTheRowVersion()
        {
            using (var c = Open())
            {
                Exec(c, "CREATE TABLE [dbo].[Touched]([Id] [int] NOT NULL PRIMARY KEY, [Version] rowversion NOT NULL)");
                Exec(c, "INSERT INTO [dbo].[Touched]([Id]) VALUES (1)");
                var old = (byte[])Scalar(c, "SELECT [Version] FROM [dbo].[Touched]");
                // EF6's update of a row none of whose columns changed
                using (var cmd = new SqlCommand("declare @p int\r\nupdate [dbo].[Touched]\r\nset @p = 0\r\nwhere (([Id] = @0) and ([Version] = @1))\r\nselect [Version], @p\r\nfrom [dbo].[Touched]\r\nwhere @@ROWCOUNT > 0 and [Id] = @0", c))
                {
                    cmd.Parameters.AddWithValue("@0", 1);
                    cmd.Parameters.AddWithValue("@1", old);
                    using (var r = cmd.ExecuteReader())
                    {
                        Assert.True(r.Read());
                        Assert.NotEqual(old, (byte[])r[0]);
                        Assert.Equal(0, r.GetInt32(1));
                    }
                    Assert.Null(cmd.ExecuteScalar()); // the old version no longer matches
                }
            }
        }

        [Fact]
        public void BatchWithDeclareIfAndBeginTranUpserts()
        {
            using (var c = Open())
            {
                Exec(c, "IF NOT EXISTS (select * from dbo.sysobjects where id = object_id(N'[dbo].[Settings]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) CREATE TABLE Settings([Key] nvarchar(100) NOT NULL PRIMARY KEY, Value nvarchar(max) NULL)");
                const string upsert = @"
BEGIN TRAN
IF EXISTS(SELECT * FROM Settings WHERE [Key]=@key)
BEGIN
    UPDATE Settings SET Value=@value WHERE [Key]=@key
END
ELSE
BEGIN
    INSERT INTO Settings([Key], Value) Values(@key,@value)
END
COMMIT TRAN
";
                foreach (var v in new[] { "1", "2" })
                    using (var cmd = new SqlCommand(upsert, c))
                    {
                        cmd.Parameters.Add("@key", SqlDbType.NVarChar).Value = "Version";
                        cmd.Parameters.Add("@value", SqlDbType.NVarChar).Value = v;
                        cmd.ExecuteNonQuery();
                    }
                using (var cmd = new SqlCommand("SELECT CONVERT(int,Value) FROM Settings WHERE [Key]=@key", c))
                {
                    cmd.Parameters.AddWithValue("@key", "version");
                    Assert.Equal(2, (int)cmd.ExecuteScalar());
                }
            }
        }
    }
}
