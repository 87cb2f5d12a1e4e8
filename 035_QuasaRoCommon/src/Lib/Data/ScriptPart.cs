namespace QuasaRo.Common.Lib.Data
{
    /// <summary>
    /// One batch of an installation script: the text between two GO lines of one segment of one
    /// file.
    /// </summary>
    public class ScriptPart
    {
        public ScriptPart(string name, string script, ScriptSegment segment, ScriptType type)
        {
            Name = name;
            Script = script;
            Segment = segment;
            Type = type;
        }

        public string Name { get; }

        public string Script { get; }

        public ScriptSegment Segment { get; }

        public ScriptType Type { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
