/*
 * Adapts the program's ILocalLogger to Microsoft.Extensions.Logging, sending every call to one
 * ILogger created under the "Common" category.
 */
using System;
using TORTELIO.Storage.Server.Contracts;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.HostBase
{
	public sealed class StorageLocalLogger : ILocalLogger
	{
		private ILogger _logger;

		public StorageLocalLogger (ILoggerFactory loggerFactory)
		{
			_logger = loggerFactory.CreateLogger ("Common");
		}

		/// <summary>
		/// Fixed at true, so these checks never suppress a call; level filtering is left to ILogger
		/// configuration.
		/// </summary>
		public bool IsErrorEnabled => true;

		public bool IsDebugEnabled => true;

		public bool IsFatalEnabled => true;

		public bool IsInfoEnabled => true;

		public bool IsWarnEnabled => true;

		/// <summary>
		/// Writes at Information level, so Debug output is kept or dropped along with Info.
		/// </summary>
		public void Debug (string message)
		{
			_logger.LogInformation (message);
		}

		public void Error (string message)
		{
			_logger.LogError (message);
		}

		public void Error (string text, Exception ex)
		{
			_logger.LogError (ex, text);
		}

		public void Info (string message)
		{
			_logger.LogInformation (message);
		}

		public void Warn (string message)
		{
			_logger.LogWarning (message);
		}
	}
}
