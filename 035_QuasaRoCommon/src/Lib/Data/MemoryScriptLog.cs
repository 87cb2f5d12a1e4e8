/*
 * Keeps every log message, in the order the ScriptLog methods produced them, in a list held in
 * memory.
 */
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace QuasaRo.Common.Lib.Data;

public class MemoryScriptLog : ScriptLog
{
    public IList<ScriptLogMessage> Messages { get; } = new List<ScriptLogMessage>();

    protected override void Log(ScriptLogMessage message)
    {
        Messages.Add(message);
    }
}
