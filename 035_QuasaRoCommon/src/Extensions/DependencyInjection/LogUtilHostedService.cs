/*
 * Hosted service that does no start or stop work. Its constructor takes LogUtil and writes a trace
 * line saying whether debug logging is on.
 */
using System.Threading;
using System.Threading.Tasks;
using QuasaRo.Common.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Common.Extensions.DependencyInjection
{
	public class LogUtilHostedService : IHostedService
	{
		/// <summary>
		/// Resolving this service makes the container build LogUtil, whose constructor sets the
		/// static instance that LogUtil.Logger and LogUtil.Enabled read.
		/// </summary>
		public LogUtilHostedService( IHostApplicationLifetime applicationLifetime, ILogger<LogUtilHostedService> logger, LogUtil logUtil)
		{
			logger.LogTrace($"LogUtilHostedService created: LogUtil.Enabled: { LogUtil.Enabled}:{logUtil}");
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
