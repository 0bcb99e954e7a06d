using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Data;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace TORTELIO.Dialogs.Service.Services;

/// <summary>
/// Server-side helpers for the in-browser LiveKit call: guest links (token-protected
/// calls for external participants) and room recording driven by the LiveKit Egress
/// service. LiveKit holds the API key and secret; both the guest admission and the
/// Egress API calls here are plain authenticated HTTP, no SDK needed.
/// </summary>
public sealed class CallExtrasService : ICallExtrasService
{
	/// <summary>
	/// Must match the named HttpClient registered in AddDialogs, which sets its timeout.
	/// </summary>
	public const string EgressClientName = "dialogs-livekit-egress";
	private const int MaxInvites = 50;
	private const int MaxGuestNameLength = 64;
	/// <summary>
	/// Server-to-server egress tokens are short-lived; each request mints a fresh one.
	/// </summary>
	private static readonly TimeSpan EgressTokenTtl = TimeSpan.FromMinutes (5);

	private readonly IDialogsRepository _repository;
	private readonly ICallLinkRepository _links;
	private readonly IDialogEventPublisher _events;
	private readonly IHttpClientFactory _httpClients;
	private readonly LiveKitOptions _options;

	public CallExtrasService (IDialogsRepository repository, ICallLinkRepository links, IDialogEventPublisher events, IHttpClientFactory httpClients,
		IOptions<DialogsOptions>? options)
	{
		_repository = repository ?? throw new ArgumentNullException (nameof (repository));
		_links = links ?? throw new ArgumentNullException (nameof (links));
		_events = events ?? throw new ArgumentNullException (nameof (events));
		_httpClients = httpClients ?? throw new ArgumentNullException (nameof (httpClients));
		// Missing options fall back to defaults, so IsConfigured then rejects every call instead
		// of throwing here.
		_options = options?.Value?.LiveKit ?? new LiveKitOptions ();
	}

	/// <summary>
	/// Invites up to 50 chat members to the call by a push — each invitee's client rings
	/// on its own; the invitation is not written anywhere, so no leftovers remain.
	/// </summary>
	public async Task InviteAsync (DialogsUser user, long chatId, CallInviteRequest request, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		EnsureConfigured ();
		await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);

		// Membership is loaded once as a set so each requested id is checked without another
		// query.
		var members = (await _repository.GetMemberIdsAsync (new [] { chatId }, cancellationToken).ConfigureAwait (false)).Select (m => m.UserId).ToHashSet ();
		// Only current members can be invited, self and duplicates dropped.
		var ids = (request?.UserIds ?? new ()).Where (id => id != user.Id && members.Contains (id)).Distinct ().Take (MaxInvites).ToArray ();
		// Also reached when the request only named the caller or non-members.
		if (ids.Length == 0)
		{
			throw DialogsException.BadRequest ("Позвать можно только участников чата");
		}

		// The ring is only an event; invitees receive it through the publisher and nothing is
		// persisted.
		await _events.PublishAsync (new DialogEvent { Type = "call.ring", ChatId = chatId, ActorId = user.Id, ExtraUserIds = ids }, cancellationToken).ConfigureAwait (false);
	}

	/// <summary>
	/// A link-openable URL for people outside SOLNOLIX (no account needed), valid GuestLinkHours.
	/// </summary>
	public async Task<GuestLinkDto> CreateGuestLinkAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		EnsureConfigured ();
		if (string.IsNullOrWhiteSpace (_options.GuestUrl))
		{
			throw DialogsException.BadRequest ("Гостевые ссылки не настроены (Dialogs:LiveKit:GuestUrl)");
		}

		await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
		// 16 random bytes give a 32-character lowercase hex code, which is the guest's only
		// credential.
		var code = Convert.ToHexString (System.Security.Cryptography.RandomNumberGenerator.GetBytes (16)).ToLowerInvariant ();
		// Link lifetime is clamped to 1..720 hours, so 0 still yields one hour and 1000 yields 30
		// days.
		var expiresAt = DateTime.UtcNow.AddHours (Math.Clamp (_options.GuestLinkHours, 1, 720));
		await _links.InsertLinkAsync (new CallLinkRow { Code = code, ChatId = chatId, CreatedBy = user.Id, ExpiresAt = expiresAt }, cancellationToken).ConfigureAwait (false);
		// The "{code}" placeholder in GuestUrl is replaced; a URL without it returns unchanged.
		var url = _options.GuestUrl.Trim ().Replace ("{code}", code, StringComparison.Ordinal);
		return new GuestLinkDto { Code = code, Url = url, ExpiresAt = DateTime.SpecifyKind (expiresAt, DateTimeKind.Utc) };
	}

	/// <summary>Joining by an active guest link (the code is the credential).</summary>
	public async Task<CallConnectionDto> JoinAsGuestAsync (string code, string name, CancellationToken cancellationToken)
	{
		EnsureConfigured ();
		// Over-long or blank codes are rejected without a database lookup.
		var link = string.IsNullOrWhiteSpace (code) || code.Length > MaxGuestNameLength
			? null
			: await _links.FindLinkAsync (code.Trim (), DateTime.UtcNow, cancellationToken).ConfigureAwait (false);
		// A link whose chat no longer exists is treated like an expired one.
		if (link is null || await _repository.GetChatAsync (link.ChatId, cancellationToken).ConfigureAwait (false) is null)
		{
			throw DialogsException.NotFound ("Ссылка недействительна или истекла");
		}

		var displayName = (name ?? string.Empty).Trim ();
		if (displayName.Length == 0)
		{
			displayName = "Гость";
		}

		if (displayName.Length > MaxGuestNameLength)
		{
			displayName = displayName[..MaxGuestNameLength];
		}

		var room = CallService.RoomName (link.ChatId);
		// A fresh random identity per join, so two guests with the same name do not collide in the
		// room.
		var identity = "guest#" + Convert.ToHexString (System.Security.Cryptography.RandomNumberGenerator.GetBytes (4)).ToLowerInvariant ();
		var displayedName = displayName + " (гость)";
		var token = LiveKitToken.Create (new LiveKitTokenRequest
		{
			ApiKey = _options.ApiKey.Trim (), ApiSecret = _options.ApiSecret.Trim (), Room = room, Identity = identity, Name = displayedName,
			// Recognized as a guest by the client UI (no profile info for this identity).
			Metadata = JsonSerializer.Serialize (new { guest = true }), Now = DateTimeOffset.UtcNow,
			// A guest token never outlives the link itself.
			Ttl = TimeSpan.FromTicks (Math.Min (_options.TokenTtl.Ticks, (link.ExpiresAt - DateTime.UtcNow).Ticks))
		});
		return new CallConnectionDto { Url = _options.Url.Trim (), Token = token, Room = room, Identity = identity, Name = displayedName };
	}

	public async Task<RecordingDto?> GetRecordingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
		// Read-only: no configuration check, so it works even when LiveKit is not set up.
		return ToDto (await _links.GetActiveRecordingAsync (chatId, cancellationToken).ConfigureAwait (false));
	}

	/// <summary>
	/// Starts recording the chat's call room as a grid file (MP4) on the LiveKit host.
	/// Idempotent: returns the active recording when there is one.
	/// </summary>
	public async Task<RecordingDto?> StartRecordingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		EnsureConfigured ();
		if (string.IsNullOrWhiteSpace (_options.RecordingsPath))
		{
			throw DialogsException.BadRequest ("Запись звонков не настроена (Dialogs:LiveKit:RecordingsPath)");
		}

		await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
		// An already active recording is returned as is, so repeated start requests do not create
		// a second egress.
		var active = await _links.GetActiveRecordingAsync (chatId, cancellationToken).ConfigureAwait (false);
		if (active is not null)
		{
			return ToDto (active);
		}

		var room = CallService.RoomName (chatId);
		// Example: RecordingsPath "/rec/" and room R at 12:05:09 UTC give
		// "/rec/R-20240101-120509.mp4" for that date.
		var file = string.Format (CultureInfo.InvariantCulture, "{0}/{1}-{2:yyyyMMdd-HHmmss}.mp4", _options.RecordingsPath.Trim ().TrimEnd ('/'), room, DateTime.UtcNow);
		using var response = await EgressAsync ("StartRoomCompositeEgress", room, new Dictionary<string, object?>
		{
			["room_name"] = room,
			// Grid = everyone in one picture.
			["layout"] = "grid",
			["file_outputs"] = new[] { new { filepath = file } }
		}, cancellationToken).ConfigureAwait (false);

		using var document = JsonDocument.Parse (await response.Content.ReadAsStringAsync (cancellationToken).ConfigureAwait (false));
		// Without an egress id the recording cannot be stopped or imported later, so it is not
		// stored.
		var egressId = document.RootElement.TryGetProperty ("egress_id", out var id) ? id.GetString () : null;
		if (string.IsNullOrEmpty (egressId))
		{
			throw DialogsException.BadRequest ("Сервер записи не вернул идентификатор");
		}

		var row = new RecordingRow { EgressId = egressId, ChatId = chatId, StartedBy = user.Id, FilePath = file, StartedAt = DateTime.UtcNow };
		// The row is stored only after LiveKit accepts the start; a failed start leaves nothing to
		// clean up.
		await _links.InsertRecordingAsync (row, cancellationToken).ConfigureAwait (false);
		await PublishAsync ("call.recording.started", chatId, user.Id, cancellationToken).ConfigureAwait (false);
		return ToDto (row);
	}

	public async Task StopRecordingAsync (DialogsUser user, long chatId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (user);
		EnsureConfigured ();
		await RequireMemberAsync (chatId, user.Id, cancellationToken).ConfigureAwait (false);
		var active = await _links.GetActiveRecordingAsync (chatId, cancellationToken).ConfigureAwait (false);
		if (active is null)
		{
			return;
		}

		try
		{
			// The response body is ignored; EgressAsync already throws on a non-success status.
			using var response = await EgressAsync ("StopEgress", CallService.RoomName (chatId), new Dictionary<string, object?> { ["egress_id"] = active.EgressId },
				cancellationToken).ConfigureAwait (false);
		}
		finally
		{
			// Stop whatever LiveKit says — mark this one handled so it is not stopped again.
			await _links.StopRecordingAsync (active.EgressId, DateTime.UtcNow, cancellationToken).ConfigureAwait (false);
			// Runs even if the stop call failed, so the client always gets the stopped event.
			await PublishAsync ("call.recording.stopped", chatId, user.Id, cancellationToken).ConfigureAwait (false);
		}
	}

	/// <summary>The current status of an egress on the server (for the import poller).</summary>
	public async Task<EgressResult> GetEgressAsync (string egressId, CancellationToken cancellationToken)
	{
		EnsureConfigured ();
		// ListEgress is filtered by egress id only, so the token carries no room.
		using var response = await EgressAsync ("ListEgress", string.Empty, new Dictionary<string, object?> { ["egress_id"] = egressId }, cancellationToken)
			.ConfigureAwait (false);
		using var document = JsonDocument.Parse (await response.Content.ReadAsStringAsync (cancellationToken).ConfigureAwait (false));
		return ParseEgress (document.RootElement, _options);
	}

	/// <summary>
	/// Reads a ListEgress response. Protobuf3 JSON omits default values (status 0 =
	/// EGRESS_STARTING is absent!), strings come as the enum name, numbers may be noted
	/// as strings. FILE_OUTPUT mode writes to the file path from the request; the
	/// <see cref="EgressResult.LocalPath"/> maps it to the local import mount.
	/// </summary>
	public static EgressResult ParseEgress (JsonElement root, LiveKitOptions options)
	{
		ArgumentNullException.ThrowIfNull (options);
		// An empty or absent list means LiveKit no longer knows this egress.
		if (!root.TryGetProperty ("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength () == 0)
		{
			return new EgressResult { Error = "Запись не найдена на сервере записи" };
		}

		var item = items[0];
		// The status may be a number or an enum name; numbers are mapped by StatusName.
		string? status = item.TryGetProperty ("status", out var value) ? (value.ValueKind == JsonValueKind.Number ? StatusName (value.GetInt32 ()) : value.GetString ()) : null;

		string? filename = null;
		long durationTicks = 0;
		if (item.TryGetProperty ("file_results", out var files) && files.ValueKind == JsonValueKind.Array && files.GetArrayLength () > 0)
		{
			var file = files[0];
			filename = file.TryGetProperty ("filename", out var f) ? f.GetString () : null;
			if (file.TryGetProperty ("duration", out var d))
			{
				// Duration may arrive as a JSON number or a string; an unparsable value counts as
				// unknown.
				durationTicks = d.ValueKind == JsonValueKind.Number ? d.GetInt64 () : (long.TryParse (d.GetString (), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0);
			}
		}

		var result = new EgressResult
		{
			// Protobuf duration is in nanoseconds, TimeSpan ticks are 100 ns.
			Duration = durationTicks > 0 ? TimeSpan.FromTicks (durationTicks / 100) : null
		};
		switch (status)
		{
			case "EGRESS_STARTING":
			case "EGRESS_ACTIVE":
			case "EGRESS_ENDING":
				result.IsActive = true;
				break;
			case "EGRESS_COMPLETE":
			// LIMIT_REACHED counts as complete only with a file; otherwise it falls to the error
			// branch.
			case "EGRESS_LIMIT_REACHED" when !string.IsNullOrEmpty (filename):
				result.IsComplete = !string.IsNullOrEmpty (filename);
				result.LocalPath = result.IsComplete ? LocalPath (filename!, options) : null;
				result.Error = result.IsComplete ? null : "Сервер записи не вернул файл";
				break;
			default:
				// Prefers LiveKit's own error text and otherwise names the status.
				result.Error = item.TryGetProperty ("error", out var error) && !string.IsNullOrEmpty (error.GetString ()) ? error.GetString () : "Запись не удалась: " + (status ?? "неизвестный статус");
				break;
		}

		return result;
	}

	/// <summary>
	/// The egress file path → the same file on the import mount. The part of the path
	/// that sits under RecordingsPath is placed under RecordingsLocalPath (or RecordingsPath
	/// when no local path is set); a path outside it keeps just the file name.
	/// </summary>
	private static string LocalPath (string egressPath, LiveKitOptions options)
	{
		var remote = (options.RecordingsPath ?? string.Empty).Trim ().TrimEnd ('/');
		var local = string.IsNullOrWhiteSpace (options.RecordingsLocalPath) ? remote : options.RecordingsLocalPath.Trim ().TrimEnd ('/', '\\');
		// The trailing slash in the prefix check stops "/rec" from matching "/records/x.mp4".
		if (remote.Length > 0 && egressPath.StartsWith (remote + "/", StringComparison.Ordinal))
		{
			// Example: "/rec/a/b.mp4" with local "/mnt/rec" gives "/mnt/rec/a/b.mp4".
			return Path.Combine (local, egressPath [(remote.Length + 1)..]);
		}

		// Mapping does not match — last resort: the same file name under the local mount.
		return Path.Combine (local, Path.GetFileName (egressPath));
	}

	/// <summary>
	/// Numbers follow the LiveKit EgressStatus enum; 0 must map to STARTING because protobuf omits
	/// it.
	/// </summary>
	private static string StatusName (int status) => status switch {
		0 => "EGRESS_STARTING",
		1 => "EGRESS_ACTIVE",
		2 => "EGRESS_ENDING",
		3 => "EGRESS_COMPLETE",
		4 => "EGRESS_FAILED",
		5 => "EGRESS_ABORTED",
		6 => "EGRESS_LIMIT_REACHED",
		_ => "EGRESS_UNKNOWN"
	};

	private async Task<HttpResponseMessage> EgressAsync (string method, string room, Dictionary<string, object?> body, CancellationToken cancellationToken)
	{
		var token = LiveKitToken.Create (new LiveKitTokenRequest
		{
			ApiKey = _options.ApiKey.Trim (), ApiSecret = _options.ApiSecret.Trim (), Room = room,
			Identity = "dialogs-egress", Now = DateTimeOffset.UtcNow, Ttl = EgressTokenTtl, RoomRecord = true
		});
		var client = _httpClients.CreateClient (EgressClientName);
		// Twirp RPC: every method is a POST of JSON to twirp/livekit.Egress/<method>.
		using var request = new HttpRequestMessage (HttpMethod.Post, new Uri (ApiBase (_options.Url), "twirp/livekit.Egress/" + method))
		{
			Content = new StringContent (JsonSerializer.Serialize (body), Encoding.UTF8, "application/json")
		};
		request.Headers.Authorization = new AuthenticationHeaderValue ("Bearer", token);
		var response = await client.SendAsync (request, cancellationToken).ConfigureAwait (false);
		if (!response.IsSuccessStatusCode)
		{
			var reason = await response.Content.ReadAsStringAsync (cancellationToken).ConfigureAwait (false);
			// Disposed here because the caller never receives a failed response.
			response.Dispose ();
			// The error body is cut to 200 characters before it goes into the message.
			throw DialogsException.BadRequest ("Сервер записи LiveKit ответил ошибкой: " + MessageAssembler.Preview (reason, 200));
		}

		return response;
	}

	/// <summary>LiveKit REST API is the same host as its WebSocket endpoint, on the http(s) scheme.</summary>
	public static Uri ApiBase (string url)
	{
		var value = (url ?? string.Empty).Trim ().TrimEnd ('/');
		if (value.StartsWith ("wss://", StringComparison.OrdinalIgnoreCase))
		{
			value = "https://" + value["wss://".Length..];
		}
		else if (value.StartsWith ("ws://", StringComparison.OrdinalIgnoreCase))
		{
			value = "http://" + value["ws://".Length..];
		}

		// A trailing slash keeps the relative twirp path appended instead of replacing the last
		// segment.
		return new Uri (value + "/");
	}

	private void EnsureConfigured ()
	{
		if (!_options.IsConfigured)
		{
			throw DialogsException.BadRequest ("Звонки не настроены (Dialogs:LiveKit)");
		}
	}

	private async Task RequireMemberAsync (long chatId, long userId, CancellationToken cancellationToken)
	{
		if (await _repository.GetMemberAsync (chatId, userId, cancellationToken).ConfigureAwait (false) is null)
		{
			// Non-members get NotFound, the same answer as for a missing chat.
			throw DialogsException.NotFound ("Чат не найден");
		}
	}

	private Task PublishAsync (string type, long chatId, long actorId, CancellationToken cancellationToken) => _events.PublishAsync (new DialogEvent { Type = type, ChatId = chatId, ActorId = actorId }, cancellationToken);

	private static RecordingDto? ToDto (RecordingRow? row) => row is null ? null : new RecordingDto { EgressId = row.EgressId, StartedBy = row.StartedBy, StartedAt = DateTime.SpecifyKind (row.StartedAt, DateTimeKind.Utc), FilePath = row.FilePath };
}
