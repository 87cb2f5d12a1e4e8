/*
 * Times each intercepted call as a dependency named "TargetType/Method", marks whether it returned
 * or threw, and rethrows the original exception.
 */
using Castle.DynamicProxy;

namespace QuasaRo.Core.Telemetry
{
	public class DependencyMethodLoggerInterceptor : IInterceptor
	{
		private readonly string _type;

		public DependencyMethodLoggerInterceptor(string type)
		{
			_type = type;
		}

		public void Intercept(IInvocation invocation)
		{
			// Property getters are passed straight through and produce no dependency record.
			if (invocation.Method.Name.StartsWith("get_"))
			{
				invocation.Proceed();
				return;
			}

			using (var track = Track.TrackDependency(invocation.TargetType.Name, invocation.Method.Name, _type))
			{
				try
				{
					invocation.Proceed();
					track.Success = true;
				}
				catch
				{
					track.Success = false;
					throw;
				}
			}
		}
	}
}
