/*
 * Adapts the application's ILocalLogger interface onto a Microsoft ILogger created under the
 * category "common", mapping each level method to the matching Log call.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;

namespace TORTELIO.Storage.Server.Api.Host.Common
{
	public class LocalLogger : ILocalLogger
	{
		private readonly ILogger logger;

		public LocalLogger(ILoggerFactory logger)
		{
			this.logger = logger.CreateLogger("common");
		}

		/// <summary>
		/// These flags report true whatever the logging configuration is. Whether a message is
		/// actually written is still decided by the ILogger filters.
		/// </summary>
		public bool IsErrorEnabled => true;
		public bool IsDebugEnabled => true;
		public bool IsFatalEnabled => true;
		public bool IsInfoEnabled => true;
		public bool IsWarnEnabled => true;

		public void Debug(string message)
		{
			logger.LogDebug(message);
		}

		public void Error(string message)
		{
			logger.LogError(message);
		}

		/// <summary>
		/// Uses the exception's own message as the log text.
		/// </summary>
		public void Error(System.Exception ex)
		{
			logger.LogError(ex, ex.Message);
		}

		public void Error(string message, System.Exception ex)
		{
			logger.LogError(ex, message);
		}

		public void Info(string message)
		{
			logger.LogInformation(message);
		}

		public void Warn(string message)
		{
			logger.LogWarning(message);
		}
	}
}
