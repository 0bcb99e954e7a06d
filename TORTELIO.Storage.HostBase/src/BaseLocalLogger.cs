/*
 * Wraps a Microsoft.Extensions.Logging ILogger, created under the category "Common", so that code
 * written against Bralanor.Msa.Common.ILocalLogger sends its messages to the host's standard
 * logging.
 */
using Microsoft.Extensions.Logging;
using System;

namespace TORTELIO.Storage.HostBase
{
    public sealed class BaseLocalLogger : Bralanor.Msa.Common.ILocalLogger
    {
        private ILogger _logger;

        public BaseLocalLogger(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("Common");

        }
        /// <summary>
        /// Every level flag returns true, so callers that check a flag before building a message
        /// always go ahead; any level filtering is left to the wrapped ILogger.
        /// </summary>
        public bool IsErrorEnabled => true;

        public bool IsDebugEnabled => true;

        public bool IsFatalEnabled => true;

        public bool IsInfoEnabled => true;

        public bool IsWarnEnabled => true;

        public void Debug(string message)
        {
            _logger.LogInformation(message);
        }

        public void Error(string message)
        {
            _logger.LogError(message);
        }

        public void Error(string text, Exception ex)
        {
            _logger.LogError(ex, text);
        }

        public void Info(string message)
        {
            _logger.LogInformation(message);
        }


        public void Warn(string message)
        {
            _logger.LogWarning(message);
        }
    }
}
