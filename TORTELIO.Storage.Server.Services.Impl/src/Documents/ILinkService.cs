/*
 * Declares link operations: reading a link by string uid or numeric id, deleting, creating,
 * mapping a LinkItem to a data model, and fetching encrypt-access info and an edit payload.
 */
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
	public interface ILinkService
	{
		LinkItem GetLink (string uid, AccessType? accessType = null);
		void Delete (string uid, User user);
		LinkItem GetLink (long id, User user);
		/// <summary>
		/// With a string uid and a User, checkRights defaults to true; the other string-uid
		/// overload instead takes an optional AccessType defaulting to null.
		/// </summary>
		LinkItem GetLink(string uid, User user, bool checkRights = true);
		LinkDataModel GetMapLink (LinkItem result);
		LinkDataModel CreateLink (LinkItem link, User user, LinkItem contextLink = null);
		EncryptAccessInfo GetEncryptAccessInfo(string userId);
        EditDocumentResponse GetEditResponse(GetPayloadRequest request);

	}
}
