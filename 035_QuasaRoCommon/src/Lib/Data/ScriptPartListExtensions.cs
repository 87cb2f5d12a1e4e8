/*
 * Builds flat lists of ScriptPart batches from SQL files. Each file is split into pre, main and
 * post segments, and each segment is then cut at GO lines. ToList later selects the parts for one
 * segment and type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuasaRo.Common.Lib.IO;

// ReSharper disable once CheckNamespace
namespace QuasaRo.Common.Lib.Data;

public static class ScriptPartListExtensions
{
    public static void AddScripts(this IList<ScriptPart> list, IFolder? folder, string filepattern, ScriptType type)
    {
        // A null or missing folder adds nothing.
        if (folder is not { Exists: true })
            return;

        var files = folder.GetFiles(filepattern);

        foreach (var file in files)
        {
            var text = file.ReadText();
            SqlUtil.SplitSqlScriptIntoParts(text, out var pre, out var main, out var post);

            if (!string.IsNullOrWhiteSpace(pre))
                list.AddScript(file.Name, pre, ScriptSegment.Pre, type);

            if (!string.IsNullOrWhiteSpace(main))
                list.AddScript(file.Name, main, ScriptSegment.Main, type);

            if (!string.IsNullOrWhiteSpace(post))
                list.AddScript(file.Name, post, ScriptSegment.Post, type);
        }
    }

    public static void AddScript(this IList<ScriptPart> list, string name, string script, ScriptSegment segment,
                                 ScriptType type)
    {
        // Block comments are removed first, matching lazily and across lines, so a GO inside a
        // comment does not split the script.
        script = Regex.Replace(script, @"\/\*.*?\*\/", "", RegexOptions.Singleline);
        // Splits at lines that hold only GO, with optional whitespace around it; the match is
        // case-sensitive.
        var parts = Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline);

        for (var i = 0; i < parts.Length; i++)
        {
            // The step number is the raw part index, so skipped empty parts leave gaps:
            // "A\nGO\nGO\nB" yields step 0 and step 2.
            var p = parts[i].Trim();
            if (!string.IsNullOrWhiteSpace(p))
                list.Add(new ScriptPart($"{name} step {i}", p, segment, type));
        }
    }

    public static IList<ScriptPart> ToList(this IList<ScriptPart> list, ScriptSegment segment, ScriptType type)
    {
        return list.Where(s => s.Segment == segment && s.Type == type).ToList();
    }
}
