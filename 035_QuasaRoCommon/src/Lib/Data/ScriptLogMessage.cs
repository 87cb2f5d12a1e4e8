/*
 * Holds one script log entry, stamped with the local time when it is built. Info entries carry
 * free text, success entries carry a script part, and failure entries carry a script part plus an
 * exception.
 */
using System;

// ReSharper disable once CheckNamespace
namespace QuasaRo.Common.Lib.Data;

[Serializable]
public class ScriptLogMessage(string text)
{
    public string? Text { get; set; } = text;
    public ScriptPart? ScriptPart { get; set; }
    public ScriptLogTypes LogType { get; set; } = ScriptLogTypes.Info;
    public Exception? Exception { get; set; }

    public override string ToString()
    {
        // Success and failure entries render as Segment:Type Name followed by OK or FAILED,
        // leaving out the exception; any other type returns Text, which can be null.
        switch (LogType)
        {
            case ScriptLogTypes.Success:
                return $"{ScriptPart!.Segment}:{ScriptPart.Type} {ScriptPart.Name} - OK";
            case ScriptLogTypes.Failure:
                return $"{ScriptPart!.Segment}:{ScriptPart.Type} {ScriptPart.Name} - FAILED";
            default:
#pragma warning disable CS8603 // Possible null reference return.
                return Text;
#pragma warning restore CS8603 // Possible null reference return.
        }
    }

    public DateTime Time { get; } = DateTime.Now;

    /// <summary>
    /// Text is null here, so ToString relies on the script part instead.
    /// </summary>
    public ScriptLogMessage(ScriptPart scriptPart) : this((string)null!)
    {
        ScriptPart = scriptPart;
        LogType = ScriptLogTypes.Success;
    }

    public ScriptLogMessage(ScriptPart scriptPart, Exception exception) : this((string)null!)
    {
        ScriptPart = scriptPart;
        Exception = exception;
        LogType = ScriptLogTypes.Failure;
    }
}
