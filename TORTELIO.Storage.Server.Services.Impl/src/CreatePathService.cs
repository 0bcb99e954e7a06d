/*
 * Builds slash-separated folder paths by walking parent links in the directory repository, from a
 * folder up to the root, and putting each folder's name in front of the path built so far. A
 * document path is that folder path plus "/" and the document name. If a folder is not found, the
 * walk stops and returns what has been built up to that point.
 */
using System.Collections.Generic;
using System.Linq;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Dal.Files;

namespace TORTELIO.Storage.Server.Services.Impl
{
	public class CreatePathService : ICreatePathService
	{
		private readonly IDocumentRepository _documentRepository;
		private readonly IDocumentDirectoryRepository _directoryRepository;

		public CreatePathService(
			IDocumentRepository documentRepository,
			IDocumentDirectoryRepository directoryRepository)
		{
			_documentRepository = documentRepository;
			_directoryRepository = directoryRepository;
		}

		public string GetDocumentPath(string documentName, long folderId)
		{
			var checkFolderId = new List<long>();
			var path = GetFullPath(folderId, string.Empty, checkFolderId);
			return $"{path}/{documentName}";
		}

		public string GetPath(long folderId)
		{
			var checkFolderId = new List<long>();
			return GetFullPath(folderId, string.Empty, checkFolderId);
		}

		/// <summary>
		/// Example: folder 3 "c" under folder 2 "b" under folder 1 "a" gives "/a/b/c". checkList
		/// holds the parent ids already followed; if a parent id comes up a second time, that is a
		/// loop and raises InternalServerError.
		/// </summary>
		private string GetFullPath(long parentd, string fullPath, List<long> checkList)
		{
			var folder = _directoryRepository.Get(new List<long>() { parentd }).FirstOrDefault();
			if (folder != null)
			{
				fullPath = $"/{folder.Name}{fullPath}";

				if (folder.ParentId.HasValue)
				{
					if(checkList.Contains(folder.ParentId.Value))
						throw new ApiException(ApiStatusCode.InternalServerError, $"Get folder path recurse for {folder.ParentId.Value}");
					
					checkList.Add(folder.ParentId.Value);
					return GetFullPath(folder.ParentId.Value, fullPath, checkList);
				}
			}
			return fullPath;
		}
	}
}
