/*
 * Pushes chat events to connected clients over WebSockets. EventDispatcher runs two loops side by
 * side, sharing a bounded in-memory queue. One loop keeps a Postgres connection listening on the
 * PostgresEventPublisher channel and writes each notification payload into the queue. The other
 * loop reads payloads one at a time, turns each into a DialogEvent, picks recipients from the
 * chat's members and sends one JSON envelope to every socket of each recipient. DialogSocket wraps
 * a single client connection and lets only one send run on it at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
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
	public sealed class DialogSocket : IDisposable
	{
		private readonly WebSocket _socket;
		/// <summary>
		/// WebSocket permits only one send in progress at a time, so concurrent SendAsync calls on
		/// one socket wait their turn on this lock.
		/// </summary>
		private readonly SemaphoreSlim _sendLock = new(1, 1);

		// Уникальный идентификатор подключения.
		public Guid Id { get; } = Guid.NewGuid();

		public DialogSocket (long userId, WebSocket socket)
		{
			UserId = userId;
			_socket = socket ?? throw new ArgumentNullException (nameof (socket));
		}

		public long UserId { get; }

		public bool IsOpen => _socket.State == WebSocketState.Open;

		// Отправка одного текстового кадра. Закрытый сокет — не ошибка.
		public async Task SendAsync (string json, CancellationToken cancellationToken)
		{
			if (!IsOpen)
				return;

			var bytes = Encoding.UTF8.GetBytes (json);
			await _sendLock.WaitAsync (cancellationToken).ConfigureAwait (false);
			try {
				// State is checked again after the lock is acquired because the socket may have
				// closed while this call waited. The first check only avoids encoding and waiting
				// for a socket that is already closed.
				if (IsOpen)
					await _socket.SendAsync (new ArraySegment<byte> (bytes), WebSocketMessageType.Text, endOfMessage: true, cancellationToken).ConfigureAwait (false);
			} catch (WebSocketException) {
				// Соединение оборвалось в момент отправки.
			} finally {
				_sendLock.Release ();
			}
		}

		/// <summary>
		/// Releases only the send lock; the wrapped WebSocket is neither closed nor disposed here.
		/// </summary>
		public void Dispose ()
		{
			_sendLock.Dispose ();
		}
	}

	// Фоновая доставка событий чатов: LISTEN в Postgres и рассылка по WebSocket-подключениям получателей.
	public sealed class EventDispatcher : BackgroundService
	{
		private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds (5);

		private readonly IConnectionProvider _connectionProvider;
		private readonly IConnectionRegistry _connections;
		private readonly IDialogsRepository _repository;
		private readonly IMessageAssembler _assembler;
		private readonly ILogger<EventDispatcher> _logger;
		/// <summary>
		/// When 10000 payloads are waiting, each new notification pushes out the oldest one instead
		/// of blocking. TryWrite therefore never stalls the Npgsql notification handler.
		/// SingleReader matches the one DeliverAsync loop.
		/// </summary>
		private readonly Channel<string> _queue = Channel.CreateBounded<string> (new BoundedChannelOptions (10000) {
			FullMode = BoundedChannelFullMode.DropOldest,
			SingleReader = true
		});

		public EventDispatcher (IConnectionProvider connectionProvider, IConnectionRegistry connections, IDialogsRepository repository, IMessageAssembler assembler, ILogger<EventDispatcher> logger)
		{
			_connectionProvider = connectionProvider ?? throw new ArgumentNullException (nameof (connectionProvider));
			_connections = connections ?? throw new ArgumentNullException (nameof (connections));
			_repository = repository ?? throw new ArgumentNullException (nameof (repository));
			_assembler = assembler ?? throw new ArgumentNullException (nameof (assembler));
			_logger = logger ?? throw new ArgumentNullException (nameof (logger));
		}

		// Получатели события: личные события — только автор; звонок — вызываемые без звонящего; прочее — участники чата плюс ExtraUserIds.
		public static IReadOnlyCollection<long> Recipients (DialogEvent dialogEvent, IEnumerable<long> memberIds)
		{
			ArgumentNullException.ThrowIfNull (dialogEvent);
			// For these per-user types, memberIds is ignored.
			if (dialogEvent.Type is "member.updated" or "reminder" or "scheduled.updated" or "settings.updated")
				return new[] { dialogEvent.ActorId };

			if (dialogEvent.Type == "call.ring") {
				// Example: a ring from actor 5 with ExtraUserIds [5, 7] and members [5, 7, 9]
				// yields {7}. With no ExtraUserIds, the same ring yields {7, 9}.
				var callees = dialogEvent.ExtraUserIds is { Length: > 0 }
					? new HashSet<long> (dialogEvent.ExtraUserIds)
					: new HashSet<long> (memberIds ?? Enumerable.Empty<long> ());
				callees.Remove (dialogEvent.ActorId);
				return callees;
			}

			// For chat.removed, only ExtraUserIds are used and members are not added. The set
			// drops duplicates, so a user listed both as extra and as a member is counted once.
			var recipients = new HashSet<long> (dialogEvent.ExtraUserIds ?? Array.Empty<long> ());
			if (dialogEvent.Type != "chat.removed")
				recipients.UnionWith (memberIds ?? Enumerable.Empty<long> ());
			if (dialogEvent.Type == "typing")
				recipients.Remove (dialogEvent.ActorId);
			return recipients;
		}

		protected override Task ExecuteAsync (CancellationToken stoppingToken)
		{
			// Both loops run until the stopping token fires, and the task completes only after
			// both have ended.
			return Task.WhenAll (ListenAsync (stoppingToken), DeliverAsync (stoppingToken));
		}

		private async Task ListenAsync (CancellationToken stoppingToken)
		{
			while (!stoppingToken.IsCancellationRequested) {
				try {
					await using var connection = await _connectionProvider
						.GetConnectionAsync (ConstsRepositories.R7StorageServerConnection, stoppingToken)
						.ConfigureAwait (false);
					// The payload goes to the queue unparsed, which keeps the handler cheap. Each
					// reconnect attaches a new handler to its new connection.
					connection.Notification += (_, args) => _queue.Writer.TryWrite (args.Payload);
					await using (var command = new NpgsqlCommand ("LISTEN " + PostgresEventPublisher.Channel, connection))
						await command.ExecuteNonQueryAsync (stoppingToken).ConfigureAwait (false);

					_logger.LogInformation ("Диалоги: подписка на события чатов (LISTEN {Channel})", PostgresEventPublisher.Channel);
					// WaitAsync returns after a notification has been received and its
					// Notification handler has run.
					while (!stoppingToken.IsCancellationRequested)
						await connection.WaitAsync (stoppingToken).ConfigureAwait (false);
				} catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
					break;
				} catch (Exception ex) when (ex is NpgsqlException or TimeoutException or IOException) {
					_logger.LogWarning (ex, "Диалоги: подписка на события прервана, повтор через {Delay}", ReconnectDelay);
					await Task.Delay (ReconnectDelay, stoppingToken).ConfigureAwait (false);
				}
			}
		}

		private async Task DeliverAsync (CancellationToken stoppingToken)
		{
			try {
				await foreach (var payload in _queue.Reader.ReadAllAsync (stoppingToken).ConfigureAwait (false)) {
					// A failure on one payload is logged and skipped so later payloads are still
					// delivered; other exception types end DeliverAsync.
					try {
						await DeliverOneAsync (payload, stoppingToken).ConfigureAwait (false);
					} catch (Exception ex) when (ex is JsonException or NpgsqlException or InvalidOperationException) {
						_logger.LogWarning (ex, "Диалоги: событие не доставлено");
					}
				}
			} catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
				// Остановка сервиса.
			}
		}

		private async Task DeliverOneAsync (string payload, CancellationToken cancellationToken)
		{
			var dialogEvent = JsonSerializer.Deserialize<DialogEvent> (payload, DialogsJson.Options);
			// A payload that is the JSON literal null deserializes to null and is skipped.
			if (dialogEvent == null)
				return;

			var members = await _repository.GetMemberIdsAsync (new[] { dialogEvent.ChatId }, cancellationToken).ConfigureAwait (false);
			var recipients = Recipients (dialogEvent, members.Select (m => m.UserId));
			// Stops before any message load or serialization when none of the recipients has a
			// registered connection.
			if (!_connections.HasAny (recipients))
				return;

			var envelope = new WsEnvelope {
				Type = dialogEvent.Type,
				ChatId = dialogEvent.ChatId,
				MessageId = dialogEvent.MessageId,
				UserId = dialogEvent.ActorId
			};
			// Only created and updated messages carry the assembled message. If the row is no
			// longer found, FirstOrDefault leaves Message null and the ids are sent alone.
			if (dialogEvent.MessageId.HasValue && (dialogEvent.Type is "message.created" or "message.updated")) {
				var rows = await _repository.GetMessagesByIdsAsync (new[] { dialogEvent.MessageId.Value }, cancellationToken).ConfigureAwait (false);
				var messages = await _assembler.BuildAsync (rows, cancellationToken).ConfigureAwait (false);
				envelope.Message = messages.FirstOrDefault ();
			}

			var json = JsonSerializer.Serialize (envelope, DialogsJson.Options);
			// The same serialized JSON goes to each socket in turn; SendAsync skips sockets that
			// are already closed.
			foreach (var socket in recipients.SelectMany (userId => _connections.Get (userId)))
				await socket.SendAsync (json, cancellationToken).ConfigureAwait (false);
		}
	}
}
