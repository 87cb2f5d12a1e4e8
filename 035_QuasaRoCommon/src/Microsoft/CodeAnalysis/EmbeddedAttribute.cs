/*
 * Internal sealed attribute type whose only member is an empty constructor.
 */
namespace Microsoft.CodeAnalysis
{
	internal sealed class EmbeddedAttribute : System.Attribute
	{
		public EmbeddedAttribute()
		{
		}
	}
}
