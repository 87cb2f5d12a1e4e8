// Stand-in for the maker's SQL helper (SqlUtil.RunInstallationScript), which no registry serves.
// Runs every *.sql file of a folder in name order, split into batches on GO lines, in one transaction.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Meridium.Lib.Data
{
    public static class SqlUtil
    {
        /// <summary>True when every batch ran; on an error the transaction is rolled back and false returned.</summary>
        public static bool RunInstallationScript(IDbConnection connection, DirectoryInfo scriptPath)
        {
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            using (var transaction = connection.BeginTransaction())
            {
                try
                {
                    foreach (var file in scriptPath.GetFiles("*.sql").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        var batches = Regex.Split(File.ReadAllText(file.FullName), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
                        foreach (var batch in batches.Where(b => b.Trim().Length > 0))
                        {
                            using (var command = connection.CreateCommand())
                            {
                                command.Transaction = transaction;
                                command.CommandText = batch;
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                    transaction.Commit();
                    return true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("Installation script failed: " + ex.Message);
                    transaction.Rollback();
                    return false;
                }
            }
        }
    }
}
