/*
 * Declares the contract for document and directory work: lookup by name, saving and uploading
 * files, versions, type changes, conversion, copy, move, delete and restore, sharing and access
 * checks. Most members take a User argument, and directory targets are passed as ids, often
 * nullable. Conflict checks such as CheckConflictDocument and CheckDirectoryConflict sit beside
 * the move operations, and many actions come in batch forms over id arrays or lists.
 */
using System.Collections.Generic;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;

namespace TORTELIO.Storage.Server.Services.Impl.Documents
{
	public interface IDocumentService
	{
		/// <summary>
		/// The nullable return lets a caller tell a name that isn't found apart from a found id.
		/// </summary>
		long? GetIdByName (long directoryId, string fileName, User user);

        string GetConvertedUri(ConvertFile body);

		/// <summary>
		/// Two DeleteDirectory overloads exist: by entity with a full-delete flag, and by id array
		/// returning a long.
		/// </summary>
		bool DeleteDirectory (DocumentDirectory directory, User user, bool isFullDelete);
		bool IsExistsInDirectory(long directoryId, string name, User user);

		/// <summary>
		/// A null result is distinct from every AccessType value, so callers must handle it before
		/// comparing rights.
		/// </summary>
		AccessType? GetMaxRightsDocuments (User user, long id, EntityTypes entityTypes);
		/// <summary>
		/// Device, roleIds and userIds default to null, so a caller passing only the file,
		/// directory and user gets null for all three.
		/// </summary>
		DocumentInfo SaveDocument (FileEntity fileInfo, long directoryId, User user, Device device = null, long[] roleIds = null, long [] userIds = null);
		DocumentInfo Upload(UploadDocumentRequest request);

		bool HasRightDocument (LinkItem contextLink, DocumentInfo doc, AccessType type);

		long Convert (DocumentInfo doc, string type, User user);

		FileEntity SaveFile (FileResult fileResult, FileAccessModifier modifier, User user, Device device, long? directoryId);
		void SaveExists (FileResult fileResult, User user, Device device, DocumentInfo doc);

		/// <summary>
		/// The overload by id list returns DocumentInfo items, while the overload taking a
		/// DocumentRequest returns DocumentDataModel items.
		/// </summary>
		List<DocumentInfo> GetDocuments (List<long> ids);

		void CopyDocuments (DocumentDirectory fromDirectory, long toDirectoryId, CopyRules rules);
		DocumentDirectory GetOrAdd (long parentId, DocumentDirectory directory, CopyRules rule);

		bool CheckConflictDocument (long [] ids, User user, long? toDirectoryId);
		/// <summary>
		/// ClearDirectory has two overloads: this batch form over an id array returns a long, and
		/// the single nullable-id form returns nothing.
		/// </summary>
		long ClearDirectory (long [] directoryIds, User user);
		void ClearDirectory (long? id, User user);

		string GetCopyName (string fileName, long directoryId);

		/// <summary>
		/// Unlike the other batch operations, MoveDirectory takes its ids as a List and also takes
		/// a CopyRules value, as RestoreDirectory and CopyDocuments do.
		/// </summary>
		long MoveDirectory (List<long> ids, long toDirectoryId, User user, CopyRules rule);
		bool CheckDirectoryConflict (List<long> ids, long toDirectoryId, User user);

		List<long> HasRightsToDocuments (User user, AccessType type, List<long> ids);
		List<DocumentVersion> GetVersions (long id, User user); 
		DocumentDataModel ChangeType (long id, DocumentType type, User user);
		DocumentDataModel ChangeVersion (long id, long fileId, User user);

		List<DocumentDirectoryDataModel> GetSubDirectory (DocumentDirectoryRequest request);
		DocumentDataModel RenameDocument (long id, string name, User user);
		List<DocumentDataModel> GetDocuments (DocumentRequest request);
		List<DocumentDataModel> SearchDocuments (DocumentRequest request);

		long DeleteDirectory (long [] directoryId, User user);

		long RestoreDirectory (long [] ids, User user, long? toDirectoryId, CopyRules rules);
		/// <summary>
		/// Omitting remove passes false.
		/// </summary>
		bool DeleteDocument (long [] ids, User user, bool remove = false);
		bool MoveDocument (long [] ids, User user, long? toDirectoryId);
		bool RestoreDocument (long [] ids, User user, long? toDirectoryId);

		/// <summary>
		/// ShareEntityQueue and ShareEntity take the same ShareEntityRequest type.
		/// </summary>
		void ShareEntityQueue(ShareEntityRequest request);
		void ShareEntity (ShareEntityRequest request);
		void UnShareEntity (ShareEntityRequest request);
		AccessRightResponse GetDirectoryShares (User user);
		AccessRightResponse GetShares (User user);

		List<DocumentInfo> Save (SaveDocumentInfoRequest request);
		List<UserTask> SaveAction (DocumentServerActionRequest request);

		bool DeleteAllDirectories (User user, User deleteUser);
	}
}
