/*
 * Reads users and file details from the storage server and shares files with users, all through
 * its own Ks24Api. With null or empty credentials, or empty id lists, each call returns an empty
 * list, null or nothing, without any request. Answers are mapped by ToUser and ToAttachment, which
 * try several property names. Users whose id comes back as 0 are dropped.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Solnolix;

/// <summary>
/// Users and files of the storage server. Empty credentials see nobody and nothing.
/// </summary>
public sealed class Ks24Client : IKs24Client
{
	readonly Ks24Api _api;

	public Ks24Client (IHttpClientFactory httpClients, IOptions<DialogsOptions> options)
	{
		_api = new Ks24Api (httpClients, options);
	}

	public async Task<IReadOnlyList<UserDto>> GetUsersAsync (Ks24Credentials credentials, IReadOnlyCollection<long> ids, CancellationToken cancellationToken)
	{
		if (credentials?.IsEmpty != false || ids == null || ids.Count == 0)
			return Array.Empty<UserDto> ();
		var body = await _api.SendAsync (HttpMethod.Post, "api/v1/user/Get", new { Ids = ids }, cancellationToken).ConfigureAwait (false);
		// Users the server does not return, or returns without a usable Id or UserId, are simply
		// missing from the list. The order follows the server's answer.
		return Ks24Api.Items (body).Select (ToUser).Where (u => u.Id > 0).ToList ();
	}

	public async Task<IReadOnlyList<UserDto>> SearchUsersAsync (Ks24Credentials credentials, string query, int size, CancellationToken cancellationToken)
	{
		if (credentials?.IsEmpty != false)
			return Array.Empty<UserDto> ();
		var body = await _api.SendAsync (HttpMethod.Post, "api/v1/user/Search", new { Query = query, Size = size }, cancellationToken).ConfigureAwait (false);
		return Ks24Api.Items (body).Select (ToUser).Where (u => u.Id > 0).ToList ();
	}

	public async Task<AttachmentDto> GetFileAsync (Ks24Credentials credentials, long fileId, CancellationToken cancellationToken)
	{
		if (credentials?.IsEmpty != false)
			return null;
		// The file id goes into the query string in invariant digits. A non-object answer, such as
		// an empty body, yields null.
		var body = await _api.SendAsync (HttpMethod.Get, "api/v1/files?id=" + fileId.ToString (CultureInfo.InvariantCulture), (object) null, cancellationToken).ConfigureAwait (false);
		return body.ValueKind == JsonValueKind.Object ? ToAttachment (body, fileId) : null;
	}

	public async Task<UserProfileDto> GetProfileAsync (Ks24Credentials credentials, long userId, CancellationToken cancellationToken)
	{
		// GetUsersAsync is reused, so empty credentials give null. Only a user with exactly the
		// requested id is accepted.
		var user = (await GetUsersAsync (credentials, new [] { userId }, cancellationToken).ConfigureAwait (false)).FirstOrDefault (u => u.Id == userId);
		return user == null ? null : new UserProfileDto { Id = user.Id, CustomerId = user.CustomerId, Name = user.Name, Email = user.Email, Position = user.Position };
	}

	public async Task ShareFilesAsync (Ks24Credentials credentials, IReadOnlyCollection<long> fileIds, IReadOnlyCollection<long> userIds, CancellationToken cancellationToken)
	{
		if (credentials?.IsEmpty != false || fileIds == null || fileIds.Count == 0 || userIds == null || userIds.Count == 0)
			return;
		// Every listed user gets Reader access to every listed file in one request. The answer
		// body is ignored.
		await _api.SendAsync (HttpMethod.Post, "api/v1/documents/Share", new { Ids = fileIds, ToUserIds = userIds, AccessType = "Reader" }, cancellationToken).ConfigureAwait (false);
	}

	static UserDto ToUser (JsonElement item) => new () {
		Id = Ks24Api.Long (item, "Id", "UserId"),
		CustomerId = (int) Ks24Api.Long (item, "CustomerId"),
		Name = Ks24Api.Text (item, "Name", "FullName", "Login"),
		Email = Ks24Api.Text (item, "Email"),
		Position = Ks24Api.Text (item, "Position")
	};

	/// <summary>A storage document as an attachment: its current file, name, size and type.</summary>
	public static AttachmentDto ToAttachment (JsonElement item, long id) => new () {
		FileId = Ks24Api.Long (item, "FileId") is > 0 and var file ? file : id,
		Name = Ks24Api.Text (item, "Name", "FileName", "Title"),
		Size = Ks24Api.Long (item, "Size", "Length"),
		MimeType = Ks24Api.Text (item, "MimeType", "ContentType")
	};
}
