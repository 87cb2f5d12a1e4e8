/*
 * Joins a member's declaring type full name and its own name with a dot.
 */
using System.Reflection;

namespace QuasaRo.Common.Lib.Reflection
{
	public static class MemberInfoExtensions
	{
		public static string GetFullName(this MemberInfo info)
		{
			return info.DeclaringType.FullName + "." + info.Name;
		}
	}
}
