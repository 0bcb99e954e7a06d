/*
 * Declares document operations on Ks24: creating a chat folder, uploading into a directory,
 * reading a document, and creating or deleting a document's links.
 */
using System.Threading;
using System.Threading.Tasks;
using TORTELIO.Dialogs.Service.Models;

namespace TORTELIO.Dialogs.Service.Solnolix;

public interface IKs24Documents
{
	Task<long> CreateChatFolderAsync (Ks24Credentials credentials, string chatTitle, CancellationToken cancellationToken);

	/// <summary>
	/// This overload takes an owner id instead of credentials, as do CreateLinksAsync and
	/// DeleteLinksAsync below.
	/// </summary>
	Task<long> CreateChatFolderAsync (long ownerId, string chatTitle, CancellationToken cancellationToken);

	Task<AttachmentDto> UploadAsync (DocumentUpload upload, long directoryId, CancellationToken cancellationToken);

	Task<AttachmentDto> GetDocumentAsync (Ks24Credentials credentials, long documentId, CancellationToken cancellationToken);

	Task<DocumentLinks> CreateLinksAsync (long ownerId, long documentId, CancellationToken cancellationToken);

	/// <summary>
	/// The links object returned by CreateLinksAsync is what this method takes back.
	/// </summary>
	Task DeleteLinksAsync (long ownerId, DocumentLinks links, CancellationToken cancellationToken);
}
