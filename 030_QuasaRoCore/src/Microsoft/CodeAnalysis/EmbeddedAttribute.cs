#if !MICROSOFT_CODE_ANALYSIS_EMBEDDEDATTRIBUTE
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}

#endif
