/*
 * Routes the engine's ILocalLogger calls to Microsoft.Extensions.Logging through one logger made
 * from the injected factory. Each method writes at the matching level, and IsDebug tells whether
 * Debug messages would be written.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Bralanor.Search.Api.Host.Services;

/// <summary>
/// The engine's logger, written to the host's logging under the category "search".
/// </summary>
public sealed class LocalLogger : Core.Common.Interfaces.ILocalLogger
{
    private readonly ILogger _logger;

    public LocalLogger(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger("search");
    }

    public bool IsDebug => _logger.IsEnabled(LogLevel.Debug);

    public void Warn(string message) => _logger.LogWarning(message);

    public void Error(string message) => _logger.LogError(message);

    public void Error(string message, Exception ex) => _logger.LogError(ex, message);

    public void Info(string message) => _logger.LogInformation(message);

    public void Debug(string message) => _logger.LogDebug(message);
}
