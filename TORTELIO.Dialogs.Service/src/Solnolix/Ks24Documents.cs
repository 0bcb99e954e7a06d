/*
 * Works with chat storage on the storage server. It uploads files into a folder, reads a document
 * as an attachment, and creates or deletes its reader and editor links. Every call goes through
 * its own Ks24Api. Attachments built here carry both DocumentId and the FileId filled by
 * Ks24Client.ToAttachment.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;

namespace TORTELIO.Dialogs.Service.Solnolix;

/// <summary>
/// Chat folders, uploads and document links on the storage server. Chat folders are made under
/// Dialogs:Ks24:FolderId as shared folders opened to their owner.
/// </summary>
public sealed class Ks24Documents : IKs24Documents
{
	readonly Ks24Api _api;

	public Ks24Documents (IHttpClientFactory httpClients, IOptions<DialogsOptions> options)
	{
		_api = new Ks24Api (httpClients, options);
	}

	public Task<long> CreateChatFolderAsync (Ks24Credentials credentials, string chatTitle, CancellationToken cancellationToken)
	{
		// Unlike the read methods, empty credentials throw here, since the owner id is taken from
		// credentials.User.
		if (credentials?.IsEmpty != false)
			throw new DialogsKs24Exception ("Нет пользователя хранилища");
		return CreateChatFolderAsync (credentials.User.Id, chatTitle, cancellationToken);
	}

	public async Task<long> CreateChatFolderAsync (long ownerId, string chatTitle, CancellationToken cancellationToken)
	{
		var body = await _api.SendAsync (HttpMethod.Post, "api/v1/documentdirectory/AddSubDirectory",
			new { ParentId = _api.FolderId, Name = chatTitle, UserIds = new [] { ownerId }, Type = "Shared" }, cancellationToken).ConfigureAwait (false);
		// A missing, zero or non-numeric Id in the answer throws instead of returning 0, so
		// callers never receive a folder id of 0.
		return Ks24Api.Long (body, "Id") is > 0 and var id ? id : throw new DialogsKs24Exception ("Хранилище не вернуло папку чата");
	}

	public async Task<AttachmentDto> UploadAsync (DocumentUpload upload, long directoryId, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull (upload);
		// The upload stream is wrapped, not copied. Disposing the form at the end of the method
		// also disposes this StreamContent and with it upload.Content, so the caller cannot reuse
		// that stream.
		var file = new StreamContent (upload.Content);
		file.Headers.ContentType = new MediaTypeHeaderValue (upload.MimeType ?? "application/octet-stream");
		using var form = new MultipartFormDataContent {
			{ new StringContent (directoryId.ToString (CultureInfo.InvariantCulture)), "DirectoryId" },
			{ file, "File", upload.FileName }
		};
		var body = await _api.SendAsync (HttpMethod.Post, "api/v1/documents/Upload", form, cancellationToken).ConfigureAwait (false);
		// The answer may be the document object itself or a list, in which case the first item is
		// used. An empty list gives an Undefined element whose Id reads as 0, which throws below.
		var item = body.ValueKind == JsonValueKind.Object ? body : Ks24Api.Items (body).FirstOrDefault ();
		var documentId = Ks24Api.Long (item, "Id", "DocumentId");
		if (documentId <= 0)
			throw new DialogsKs24Exception ("Хранилище не вернуло загруженный документ");
		// The document id is passed as the FileId fallback and also stored separately as
		// DocumentId. Name and type come from the upload when the server omits them.
		var attachment = Ks24Client.ToAttachment (item, documentId);
		attachment.DocumentId = documentId;
		attachment.Name ??= upload.FileName;
		attachment.MimeType ??= upload.MimeType;
		return attachment;
	}

	public async Task<AttachmentDto> GetDocumentAsync (Ks24Credentials credentials, long documentId, CancellationToken cancellationToken)
	{
		if (credentials?.IsEmpty != false)
			return null;
		var body = await _api.SendAsync (HttpMethod.Get, "api/v1/documents?id=" + documentId.ToString (CultureInfo.InvariantCulture), (object) null, cancellationToken).ConfigureAwait (false);
		if (body.ValueKind != JsonValueKind.Object)
			return null;
		var attachment = Ks24Client.ToAttachment (body, documentId);
		attachment.DocumentId = documentId;
		return attachment;
	}

	public async Task<DocumentLinks> CreateLinksAsync (long ownerId, long documentId, CancellationToken cancellationToken)
	{
		// Two requests run one after the other, reader link first. An exception from either one
		// propagates out of this method.
		return new DocumentLinks {
			ReadUid = await LinkAsync (documentId, "Reader", cancellationToken).ConfigureAwait (false),
			EditUid = await LinkAsync (documentId, "Editor", cancellationToken).ConfigureAwait (false)
		};
	}

	public async Task DeleteLinksAsync (long ownerId, DocumentLinks links, CancellationToken cancellationToken)
	{
		// Null links and blank uids are skipped, so a half-filled DocumentLinks deletes only what
		// it holds. Each uid is URL-escaped into the query.
		foreach (var uid in new [] { links?.ReadUid, links?.EditUid }.Where (u => !string.IsNullOrEmpty (u)))
			await _api.SendAsync (HttpMethod.Delete, "api/v1/link?uid=" + Uri.EscapeDataString (uid), (object) null, cancellationToken).ConfigureAwait (false);
	}

	async Task<string> LinkAsync (long documentId, string accessType, CancellationToken cancellationToken)
	{
		var body = await _api.SendAsync (HttpMethod.Get, string.Format (CultureInfo.InvariantCulture, "api/v1/documents/GenerateLink?id={0}&accessType={1}", documentId, accessType),
			(object) null, cancellationToken).ConfigureAwait (false);
		// The answer may be a bare JSON string or an object with Uid or Id. A numeric Id comes
		// back as its digits, and a missing value throws.
		return (body.ValueKind == JsonValueKind.String ? body.GetString () : Ks24Api.Text (body, "Uid", "Id"))
			?? throw new DialogsKs24Exception ("Хранилище не вернуло ссылку на документ");
	}
}
