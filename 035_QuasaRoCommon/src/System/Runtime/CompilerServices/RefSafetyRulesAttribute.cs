/*
 * Internal attribute, allowed once per module and not inherited, that stores its constructor's
 * integer in Version.
 */
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed class RefSafetyRulesAttribute : Attribute
	{
		public readonly int Version;

		public RefSafetyRulesAttribute(int version)
		{
			this.Version = version;
		}
	}
}
