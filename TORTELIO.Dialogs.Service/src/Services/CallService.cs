/*
 * Manages voice calls that live on top of chat messages and issues LiveKit room tokens for them.
 * Joining checks chat membership and can announce the call: in a direct chat a call card message
 * is sent and its id becomes the call id, while in other chats only a "call.ring" event goes out.
 * Accept, decline and end move the stored call status by conditional transitions, and each applied
 * transition publishes "message.updated" for the card. Every call operation first loads the call
 * and checks the user's membership in its chat.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;
using Microsoft.Extensions.Options;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Сервис звонков: состояние голосовых вызовов и выдача токенов LiveKit.
/// </summary>
public sealed class CallService: ICallService
{
	/// <summary>
	/// Upper bound for a history page; for example, a limit of 500 becomes 100, and 0 or a negative
	/// limit becomes 1.
	/// </summary>
	private const int MaxHistoryPage = 100;

	// Допустимые исходные состояния перехода
	private static readonly short[] RingingOnly = [ (short) CallStatus.Ringing ];
	private static readonly short[] ActiveOnly = [ (short) CallStatus.Active ];

	private readonly IChatService _chats;
	private readonly IMessageService _messages;
	private readonly IDialogsRepository _repository;
	private readonly IDialogEventPublisher _events;
	private readonly LiveKitOptions _options;

	public CallService
	(
		IChatService chats, IMessageService messages,
		IDialogsRepository repository, IDialogEventPublisher events,
		IOptions<DialogsOptions> options
	)
	{
		_chats = chats ?? throw new ArgumentNullException(nameof(chats));
		_messages = messages ?? throw new ArgumentNullException(nameof(messages));
		_repository = repository ?? throw new ArgumentNullException(nameof(repository));
		_events = events ?? throw new ArgumentNullException(nameof(events));
		// Missing options fall back to default LiveKit options, so IsConfigured alone decides
		// whether joins and accepts are allowed.
		_options = options?.Value?.LiveKit ?? new LiveKitOptions();
	}

	public bool IsConfigured => _options.IsConfigured;

	//
	// Вход в звонок
	//

	public async Task<CallConnectionDto> JoinAsync(DialogsUser user, long chatId, CallRequest? request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(user);

		EnsureConfigured();
		await _chats.EnsureMemberAsync(user, chatId, cancellationToken).ConfigureAwait(false);

		long? callId = null;
		// With no request, or Notify not set, nothing is announced and the connection carries a
		// null call id.
		if (request?.Notify ?? false)
		{
			var chat = await _repository
				.GetChatAsync(chatId, cancellationToken).ConfigureAwait(false)
				?? throw DialogsException.NotFound("Чат не найден");

			// Карточка вызова с состоянием заводится только в диалоге
			var ring = chat.Type == (short) ChatType.Direct ? request : null;
			var message = await _messages
				.SendCallMessageAsync(user, chatId, ring, cancellationToken)
				.ConfigureAwait(false);

			callId = ring is null ? null : message.Id;
			if (ring is null)
			{
				// Групповой вызов не оставляет карточки: участников оповещает событие
				await _events.PublishAsync(new DialogEvent
				{
					Type = "call.ring", ChatId = chatId, MessageId = message.Id, ActorId = user.Id
				}, cancellationToken).ConfigureAwait(false);
			}
		}

		return Connect(user, chatId, callId);
	}

	//
	// Исходы звонка
	//

	public async Task<CallConnectionDto> AcceptAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(user);

		EnsureConfigured();
		var call = await RequireCallAsync(user, callId, cancellationToken).ConfigureAwait(false);
		if (call.CallerId == user.Id)
			throw DialogsException.BadRequest("Нельзя принять свой вызов");

		var now = DateTime.UtcNow;
		// The status is computed for the current time, so a row still stored as Ringing can
		// already report Missed.
		var status = MessageAssembler.ToCallInfo(call, now).Status;

		// Вызов устарел: сохраняем пропуск и просим начать заново
		if (status == CallStatus.Missed && call.Status == (short) CallStatus.Ringing)
		{
			// The Missed state is persisted, but status stays Missed, so the check below still
			// rejects the accept.
			await TransitionAsync(user, new CallTransition
			{
				MessageId = callId, From = RingingOnly, To = (short) CallStatus.Missed, EndedAt = now
			}, cancellationToken).ConfigureAwait(false);
		}

		// Ещё звонит: переводим в активный, при гонке берём текущее состояние
		if (status == CallStatus.Ringing)
		{
			var changed = await TransitionAsync(user, new CallTransition
			{
				MessageId = callId, From = RingingOnly, To = (short) CallStatus.Active, AnsweredAt = now
			}, cancellationToken).ConfigureAwait(false);
			// If the transition was not applied, the stored state is re-read: another accept that
			// already made the call Active still lets this user connect, while any other state is
			// rejected below.
			status = changed is not null
				? CallStatus.Active
				: (CallStatus) (await RequireCallAsync(user, callId, cancellationToken).ConfigureAwait(false)).Status;
		}

		if (status != CallStatus.Active)
			throw DialogsException.BadRequest("Звонок уже завершён");

		return Connect(user, call.ChatId, callId);
	}

	public async Task DeclineAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(user);

		var call = await RequireCallAsync(user, callId, cancellationToken).ConfigureAwait(false);

		// Отмена звонящим оставляет пропущенный вызов, отказ собеседника — отклонённый
		var to = call.CallerId == user.Id ? CallStatus.Missed : CallStatus.Declined;

		await TransitionAsync(user, new CallTransition
		{
			MessageId = callId, From = RingingOnly, To = (short) to, EndedAt = DateTime.UtcNow
		}, cancellationToken).ConfigureAwait(false);
	}

	public async Task EndAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(user);

		var call = await RequireCallAsync(user, callId, cancellationToken).ConfigureAwait(false);
		var now = DateTime.UtcNow;

		// Uses the stored status, not the time-based one, so a stale Ringing row is also closed as
		// Missed.
		if (call.Status == (short) CallStatus.Ringing)
		{
			await TransitionAsync(user, new CallTransition
			{
				MessageId = callId, From = RingingOnly, To = (short) CallStatus.Missed, EndedAt = now
			}, cancellationToken).ConfigureAwait(false);
		}
		else if (call.Status == (short) CallStatus.Active)
		{
			await TransitionAsync(user, new CallTransition
			{
				MessageId = callId, From = ActiveOnly, To = (short) CallStatus.Ended, EndedAt = now
			}, cancellationToken).ConfigureAwait(false);
		}

		// В остальных состояниях вызов уже завершён — повтор выхода безвреден
	}

	//
	// История
	//

	public async Task<IReadOnlyList<CallHistoryItemDto>> GetHistoryAsync(DialogsUser user, long? beforeId, int limit, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(user);

		// BeforeId is the paging cursor passed straight to the repository.
		var page = new MediaPage
		{
			BeforeId = beforeId, Limit = Math.Clamp(limit, 1, MaxHistoryPage)
		};
		var calls = await _repository
			.GetUserCallsAsync(user.Id, page, cancellationToken).ConfigureAwait(false);

		var now = DateTime.UtcNow;
		return calls.Select(c => new CallHistoryItemDto
		{
			CallId = c.MessageId, ChatId = c.ChatId,
			CreatedAt = DateTime.SpecifyKind(c.CreatedAt, DateTimeKind.Utc),
			Call = MessageAssembler.ToCallInfo(c, now)
		}).ToList();
	}

	//
	// Внутреннее
	//

	public static string RoomName(long chatId) =>
		string.Format(CultureInfo.InvariantCulture, "chat-{0}", chatId);

	private void EnsureConfigured()
	{
		if (!_options.IsConfigured)
			throw DialogsException.BadRequest("Сервер звонков не настроен");
	}

	/// Вызов с проверкой доступа к его чату
	private async Task<CallRow> RequireCallAsync(DialogsUser user, long callId, CancellationToken cancellationToken)
	{
		// The membership check uses the chat of the loaded call, so an unknown id fails with
		// NotFound before any access check.
		var calls = await _repository
			.GetCallsAsync([ callId ], cancellationToken).ConfigureAwait(false);
		var call = calls.FirstOrDefault() ?? throw DialogsException.NotFound("Звонок не найден");
		await _chats.EnsureMemberAsync(user, call.ChatId, cancellationToken).ConfigureAwait(false);
		return call;
	}

	/// Переход с оповещением об изменившейся карточке
	private async Task<CallRow?> TransitionAsync(DialogsUser user, CallTransition transition, CancellationToken cancellationToken)
	{
		var changed = await _repository
			.TransitionCallAsync(transition, cancellationToken).ConfigureAwait(false);
		// Only an applied transition is announced; a repeated or lost transition publishes
		// nothing.
		if (changed is not null)
		{
			await _events.PublishAsync(new DialogEvent
			{
				Type = "message.updated", ChatId = changed.ChatId,
				MessageId = changed.MessageId, ActorId = user.Id
			}, cancellationToken).ConfigureAwait(false);
		}

		return changed;
	}

	/// Выдача подключения к комнате чата
	private CallConnectionDto Connect(DialogsUser user, long chatId, long? callId)
	{
		var room = RoomName(chatId);
		// Identity is the user id plus six hex digits from three random bytes, for example
		// "42#a1b2c3", so each join by the same user gets a fresh identity in the room.
		var identity = string.Format(CultureInfo.InvariantCulture, "{0}#{1}",
			user.Id, Convert.ToHexString(RandomNumberGenerator.GetBytes(3)).ToLowerInvariant());
		// A blank display name falls back to the user's email.
		var name = string.IsNullOrWhiteSpace(user.Name) ? user.Email : user.Name;

		// metadata несёт идентификатор пользователя
		var metadata = JsonSerializer.Serialize(new { userId = user.Id });

		// The token is tied to the chat's room and lives for the configured TokenTtl, counted from
		// now.
		var token = LiveKitToken.Create(new LiveKitTokenRequest
		{
			// Значения из конфигурации могут содержать пробелы и переводы строк
			ApiKey = _options.ApiKey.Trim(), ApiSecret = _options.ApiSecret.Trim(),
			Room = room, Identity = identity, Name = name,
			Metadata = metadata, Now = DateTimeOffset.UtcNow,
			Ttl = _options.TokenTtl
		});

		// CallId is null for joins that did not create a call card.
		return new CallConnectionDto
		{
			Url = _options.Url.Trim(), Token = token, Room = room,
			Identity = identity, Name = name, CallId = callId
		};
	}
}
