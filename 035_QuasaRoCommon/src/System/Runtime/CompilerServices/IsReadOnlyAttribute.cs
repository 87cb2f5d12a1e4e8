/*
 * Internal sealed attribute type in this namespace, declaring no members.
 */
namespace System.Runtime.CompilerServices
{
	internal sealed class IsReadOnlyAttribute : Attribute
	{
	}
}
