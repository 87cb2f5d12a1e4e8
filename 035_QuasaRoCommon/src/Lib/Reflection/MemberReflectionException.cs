using System;
using System.Reflection;

namespace QuasaRo.Common.Lib.Reflection
{
	/// <summary>
	/// Exceptions that are thrown when a specific reflection member is required but not available.
	/// </summary>
	[Serializable]
	public class MemberReflectionException : BaseException
	{
		public MemberInfo Member;

		public MemberReflectionException(MemberInfo member, string message)
			: this(member, message, null)
		{
		}


		public MemberReflectionException(MemberInfo member, string message, Exception innerException)
			: base(message, innerException)
		{
			Member = member;
		}


		public override string ToString()
		{
			// Throws if Member is null, since Member is not checked on construction.
			return ToString("Exception reflecting type " + Member.Name + ".");
		}

	}
}
