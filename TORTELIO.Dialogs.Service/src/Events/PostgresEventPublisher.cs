/*
 * Publishes a chat event by serializing it to JSON and passing it to pg_notify on the
 * dialogs_events channel over a short-lived connection. A listener on that channel, such as
 * EventDispatcher's LISTEN loop, receives the payload.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Dal;

namespace TORTELIO.Dialogs.Service.Events
{
	// Публикация события чата через pg_notify в канал Channel.
	public sealed class PostgresEventPublisher : IDialogEventPublisher
	{
		private readonly IConnectionProvider _connectionProvider;
		private readonly ILogger<PostgresEventPublisher> _logger;
		// Канал событий диалогов; фиксированная строка, чтобы не смешивать с другими каналами сервера.
		public const string Channel = "dialogs_events";

		public PostgresEventPublisher (IConnectionProvider connectionProvider, ILogger<PostgresEventPublisher> logger)
		{
			_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
			_logger = logger ?? throw new ArgumentNullException (nameof (logger));
		}

		public async Task PublishAsync (DialogEvent dialogEvent, CancellationToken cancellationToken)
		{
			ArgumentNullException.ThrowIfNull (dialogEvent);
			try {
				// Uses the same DialogsJson.Options that EventDispatcher uses to read the payload.
				// Postgres rejects notify payloads above its size limit (8000 bytes by default),
				// and that rejection surfaces as an NpgsqlException.
				var payload = JsonSerializer.Serialize (dialogEvent, DialogsJson.Options);
				await using var connection = await _connectionProvider
					.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, cancellationToken)
					.ConfigureAwait (false);
				await connection.ExecuteAsync (new CommandDefinition ("SELECT pg_notify(@Channel, @Payload)",
						new { Channel = Channel, Payload = payload }, cancellationToken: cancellationToken))
					.ConfigureAwait (false);
			} catch (Exception ex) when (ex is NpgsqlException or TimeoutException) {
				// Database and timeout errors are logged and swallowed, so the caller carries on
				// and that event is not delivered. Cancellation and other exceptions still
				// propagate to the caller.
				_logger.LogWarning (ex, "Диалоги: событие {Type} чата {ChatId} не опубликовано", dialogEvent.Type, dialogEvent.ChatId);
			}
		}
	}
}
