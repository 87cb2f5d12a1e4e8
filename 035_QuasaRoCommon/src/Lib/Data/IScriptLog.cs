/*
 * Receives progress from script runs: info messages, succeeded parts, and failed parts with their
 * SqlException.
 */
using System.Data.SqlClient;

namespace QuasaRo.Common.Lib.Data
{
    public interface IScriptLog
    {
        void Info(string message);

        void Succeeded(ScriptPart scriptPart);

        void Failed(ScriptPart scriptPart, SqlException sex);
    }
}
