/*
 * Finds which users are busy right now and when their current events end. Users are fetched first
 * to map each contact id back to its user id. One busy check then covers the minute starting now.
 * For each busy contact, the latest future end time among its events becomes that user's entry.
 * Users who are free, unknown to the server or without a parsable future end are left out of the
 * result.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Solnolix;

/// <summary>
/// Who is in a meeting right now, and until when, from the storage server's calendars.
/// </summary>
public sealed class Ks24Calendar : IKs24Calendar
{
	readonly Ks24Api _api;

	public Ks24Calendar (IHttpClientFactory httpClients, IOptions<DialogsOptions> options)
	{
		_api = new Ks24Api (httpClients, options);
	}

	public async Task<IReadOnlyDictionary<long, DateTime>> GetBusyUntilAsync (Ks24Credentials viewer, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
	{
		var result = new Dictionary<long, DateTime> ();
		// A null or empty viewer, or no user ids, gives an empty result without any request.
		if (viewer?.IsEmpty != false || userIds == null || userIds.Count == 0)
			return result;

		// The calendar is kept per contact, so user ids are turned into contact ids first.
		var body = await _api.SendAsync (HttpMethod.Post, "api/v1/user/Get", new { Ids = userIds }, cancellationToken).ConfigureAwait (false);
		var contacts = Ks24Api.Items (body).Where (u => Ks24Api.Long (u, "ContactId") > 0)
			.ToDictionary (u => Ks24Api.Long (u, "ContactId"), u => Ks24Api.Long (u, "Id"));
		if (contacts.Count == 0)
			return result;

		var now = DateTime.UtcNow;
		var busy = await _api.SendAsync (HttpMethod.Post, "api/v1/events/IsBusy",
			new { ContactIds = contacts.Keys, StartDate = now, EndDate = now.AddMinutes (1) }, cancellationToken).ConfigureAwait (false);
		foreach (var item in Ks24Api.Items (busy)) {
			if (Ks24Api.Get (item, "IsBusy").ValueKind != JsonValueKind.True || !contacts.TryGetValue (Ks24Api.Long (item, "ContactId"), out var userId))
				continue;
			// At 10:15, events ending at 10:30 and 11:00 map the user to 11:00. Unparsable or past
			// end times are dropped. Times without an offset are taken as UTC.
			var ends = Ks24Api.Items (Ks24Api.Get (item, "Items"))
				.Select (e => DateTime.TryParse (Ks24Api.Text (e, "EndDate", "End"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var end) ? end : (DateTime?) null)
				.Where (e => e > now).ToList ();
			if (ends.Count > 0)
				result [userId] = ends.Max ()!.Value;
		}
		return result;
	}
}
