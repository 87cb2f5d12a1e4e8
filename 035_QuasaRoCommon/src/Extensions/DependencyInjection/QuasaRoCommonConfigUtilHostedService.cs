/*
 * Hosted service that does no start or stop work. Its constructor pushes the injected common
 * options into the static QuasaRoCommonConfigUtil holder.
 */
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Common.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace QuasaRo.Common.Extensions.DependencyInjection
{
	public class QuasaRoCommonConfigUtilHostedService : IHostedService
	{
		public QuasaRoCommonConfigUtilHostedService(ILogger<QuasaRoCommonConfigUtilHostedService> logger, IOptions<QuasaRoCommonOptions> options)
		{
			// Until this assignment runs, QuasaRoCommonConfigUtil.Options falls back to the
			// configuration section or to built-in defaults. Code that reads the options earlier
			// may therefore see different values.
			QuasaRoCommonConfigUtil.Options = options.Value;
			logger.LogTrace("QuasaRoCommonConfigUtilHostedService created");
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return Task.CompletedTask;
		}
	}
}
