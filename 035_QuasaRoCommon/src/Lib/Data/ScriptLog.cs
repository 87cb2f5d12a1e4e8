/*
 * Turns info text, script part successes and SQL failures into ScriptLogMessage objects and passes
 * each one to an abstract Log method that subclasses implement to store them.
 */
using System.Data.SqlClient;

// ReSharper disable once CheckNamespace
namespace QuasaRo.Common.Lib.Data;

public abstract class ScriptLog : IScriptLog
{
    protected abstract void Log(ScriptLogMessage message);

    public void Info(string message)
    {
        Log(new ScriptLogMessage(message));
    }

    public void Succeeded(ScriptPart scriptPart)
    {
        Log(new ScriptLogMessage(scriptPart));
    }

    public void Failed(ScriptPart scriptPart, SqlException sex)
    {
        Log(new ScriptLogMessage(scriptPart, sex));
    }
}
