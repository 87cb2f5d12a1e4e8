using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using QuasaRo.Common.Lib.IO;

namespace QuasaRo.Common.Lib.Data
{
    /// <summary>
    /// Runs installation scripts. A script file may be divided into segments by marker lines
    /// "--#pre", "--#main" and "--#post" (case-insensitive); text before the first marker belongs
    /// to the main segment. Each segment is split into batches at lines holding only GO.
    /// Table scripts are read from the sub folder "Tables", procedure scripts from "Procedures",
    /// the rest from the folder itself. They run segment by segment (pre, main, post), and within
    /// a segment tables first, then procedures, then the general scripts.
    /// </summary>
    public static class SqlUtil
    {
        public const string TablesFolder = "Tables";
        public const string ProceduresFolder = "Procedures";

        private static readonly Regex SegmentMarker = new Regex(@"^[ \t]*--[ \t]*#(pre|main|post)[ \t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        private static readonly ScriptType[] TypeOrder = { ScriptType.Table, ScriptType.Procedure, ScriptType.General };

        /// <summary>
        /// Called after each executed batch with the number done and the total.
        /// </summary>
        public static Action<int, int> ProgressReportingAction { get; set; }

        public static void SplitSqlScriptIntoParts(string script, out string pre, out string main, out string post)
        {
            var segments = new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase)
            {
                { "pre", new StringBuilder() }, { "main", new StringBuilder() }, { "post", new StringBuilder() }
            };
            var current = "main";
            var position = 0;
            script = script ?? "";
            foreach (Match m in SegmentMarker.Matches(script))
            {
                segments[current].Append(script, position, m.Index - position);
                current = m.Groups[1].Value;
                position = m.Index + m.Length;
            }
            segments[current].Append(script, position, script.Length - position);

            pre = segments["pre"].ToString().Trim();
            main = segments["main"].ToString().Trim();
            post = segments["post"].ToString().Trim();
        }

        /// <summary>
        /// The batches of the matching scripts under folder, in the order they are run.
        /// </summary>
        public static List<ScriptPart> GetInstallationScripts(IFolder folder, string filePattern)
        {
            var all = new List<ScriptPart>();
            all.AddScripts(folder?.GetSubFolder(TablesFolder), filePattern, ScriptType.Table);
            all.AddScripts(folder?.GetSubFolder(ProceduresFolder), filePattern, ScriptType.Procedure);
            all.AddScripts(folder, filePattern, ScriptType.General);

            var ordered = new List<ScriptPart>();
            foreach (ScriptSegment segment in Enum.GetValues(typeof(ScriptSegment)))
                foreach (var type in TypeOrder)
                    ordered.AddRange(all.ToList(segment, type));
            return ordered;
        }

        /// <summary>
        /// Runs the matching scripts under folder. A failing batch is logged and its SqlException
        /// rethrown; nothing after it runs. A negative commandTimeout keeps the default timeout.
        /// </summary>
        public static void RunInstallationScript(this SqlConnection connection, IFolder folder, string filePattern, int commandTimeout, IScriptLog log)
        {
            var parts = GetInstallationScripts(folder, filePattern);
            EnsureOpen(connection);
            log?.Info($"Running {parts.Count} script parts");
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                using (var command = new SqlCommand(part.Script, connection))
                {
                    if (commandTimeout >= 0)
                        command.CommandTimeout = commandTimeout;
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (SqlException sex)
                    {
                        log?.Failed(part, sex);
                        throw;
                    }
                }
                log?.Succeeded(part);
                ProgressReportingAction?.Invoke(i + 1, parts.Count);
            }
        }

        public static bool TableExists(this SqlConnection connection, string schema, string table)
        {
            EnsureOpen(connection);
            using (var command = new SqlCommand("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @table", connection))
            {
                command.Parameters.AddWithValue("@schema", schema);
                command.Parameters.AddWithValue("@table", table);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// The first column of the first row as int; 0 when there is no row or the value is null.
        /// </summary>
        public static int GetScalarIntValue(string sql, SqlConnection connection)
        {
            EnsureOpen(connection);
            using (var command = new SqlCommand(sql, connection))
            {
                var value = command.ExecuteScalar();
                if (value == null || value is DBNull)
                    return 0;
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// "DECLARE @name type" for the parameter, to reproduce a failed query by hand.
        /// </summary>
        public static string GenerateDeclareParameterStatement(SqlParameter parameter)
        {
            return "DECLARE " + ParameterName(parameter) + " " + SqlTypeName(parameter);
        }

        /// <summary>
        /// "SET @name = value" for the parameter, the value written as a SQL literal.
        /// </summary>
        public static string GenerateSetParameterStatement(SqlParameter parameter)
        {
            return "SET " + ParameterName(parameter) + " = " + SqlLiteral(parameter.Value);
        }

        /// <summary>
        /// The text as a quoted SQL string literal, with embedded quotes doubled.
        /// </summary>
        public static string SqlQuote(string value)
        {
            return value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
        }

        private static string ParameterName(SqlParameter parameter)
        {
            return parameter.ParameterName.StartsWith("@") ? parameter.ParameterName : "@" + parameter.ParameterName;
        }

        private static string SqlTypeName(SqlParameter parameter)
        {
            var name = parameter.SqlDbType.ToString().ToLowerInvariant();
            switch (parameter.SqlDbType)
            {
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                case SqlDbType.NChar:
                case SqlDbType.Char:
                case SqlDbType.VarBinary:
                case SqlDbType.Binary:
                    return name + "(" + (parameter.Size > 0 ? parameter.Size.ToString(CultureInfo.InvariantCulture) : "max") + ")";
                case SqlDbType.Decimal:
                    return name + "(" + (parameter.Precision > 0 ? parameter.Precision : 18) + "," + parameter.Scale + ")";
                default:
                    return name;
            }
        }

        private static string SqlLiteral(object value)
        {
            switch (value)
            {
                case null:
                case DBNull _:
                    return "NULL";
                case bool b:
                    return b ? "1" : "0";
                case DateTime d:
                    return "'" + d.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
                case DateTimeOffset o:
                    return "'" + o.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'";
                case Guid g:
                    return "'" + g + "'";
                case byte[] bytes:
                    return "0x" + BitConverter.ToString(bytes).Replace("-", "");
                case IFormattable f when !(value is Enum):
                    return f.ToString(null, CultureInfo.InvariantCulture);
                case Enum e:
                    return Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                default:
                    return SqlQuote(value.ToString());
            }
        }

        private static void EnsureOpen(SqlConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
        }
    }
}
