/*
 * Exposes the current user's documents over HTTP. Most actions forward their arguments, together
 * with CurrentIdentity.User, to ILocalDocumentService and return its result. Upload adds extra
 * steps: it reads document metadata from the request headers, picks a media type from the first
 * file's content type, and looks up the user's matching directory. If one exists, the upload is
 * placed there before every file goes to the service. GetDocumentDirectory does the per-type
 * lookup, and GetDocumentDirectories uses it to collect several directories into a list.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models.Documents;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.DoesNotUsed
{
	[Authorize]
	[Route ("api/v1/[controller]")]
	[System.Obsolete ("Delete", true)]
	public class MediaController : BaseController
	{
		private readonly ILocalDocumentService _localDocumentService;
		private readonly IDocumentService _documentService;
		private readonly IDocumentRepository _documentRepository;
		private readonly IDirectoryService _directoryService;

		private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

		public MediaController (
			ILocalDocumentService localDocumentService,
			IDocumentService documentService,
			IDocumentRepository documentRepository,
			IDirectoryService directoryService,
			IDocumentDirectoryRepository documentDirectoryRepository
		)
		{
			_localDocumentService = localDocumentService;
			_documentService = documentService;
			_documentRepository = documentRepository;
			_directoryService = directoryService;
			_documentDirectoryRepository = documentDirectoryRepository;
		}


		/// <summary>
		/// The two Get overloads share the controller route: POST takes a filter body, while GET
		/// reads an id from the query string.
		/// </summary>
		[HttpPost]
		public List<DocumentDataModel> Get ([FromBody] DocumentRequestModel request)
		{
			return _localDocumentService.Get (request, CurrentIdentity.User);
		}

		[HttpGet]
		public DocumentDataModel Get (long id)
		{
			return _localDocumentService.Get (id, CurrentIdentity.User);
		}

		[HttpGet]
		[Route ("Search")]
		public IEnumerable<DocumentDataModel> Search (string text, long? directoryId = null, SearchField field = SearchField.All)
		{
			return _localDocumentService.Search (text, CurrentIdentity.User, directoryId, field);
		}

		[HttpGet]
		[Route ("Read")]
		public bool Read (long id)
		{
			return _localDocumentService.Read (id, CurrentIdentity.User);
		}

		[HttpDelete]
		[Route ("Delete")]
		public bool Delete (long id)
		{
			return false;
		}

		[HttpGet]
		[Route ("Favorite")]
		public bool Favorite (long id, int status)
		{
			return _localDocumentService.Favorite (id, status, CurrentIdentity.User);
		}

		[HttpGet]
		[Route ("Download")]
		public IActionResult Download (long id)
		{
			// The service builds the IActionResult itself, so it decides the status code and
			// content.
			return _localDocumentService.Download (id, CurrentIdentity.User);
		}


		[HttpPost]
		[Route ("Upload")]
		public IActionResult Upload (IFormFileCollection files)
		{
			if (files == null)	 {
				return BadRequest ();
			}

			// Only the first file decides the media type and directory, but the whole collection
			// is uploaded.
			var file = files.FirstOrDefault ();

			if (file == null) {
				return BadRequest ();
			}

			// Metadata comes from the request headers, not the form body. Its Directories value is
			// replaced below when a matching directory is found.
			var model = DocumentUploadHelpers.ParseHeader (Request);

			// Content types other than image, video or audio fall back to Photo. For example,
			// application/pdf is filed in the user's Photo directory if one exists; the prefix
			// checks are case-sensitive, so "Image/png" also lands there through the fallback.
			var mediaType = MediaType.Photo;
			if (file.ContentType.StartsWith ("image")) {
				mediaType = MediaType.Photo;
			}
			else if (file.ContentType.StartsWith ("video")) {
				mediaType = MediaType.Video;
			}
			else if (file.ContentType.StartsWith ("audio")) {
				mediaType = MediaType.Audio;
			}

			var directory = GetDocumentDirectory (mediaType);

			// When no directory is found, any directories supplied in the header are kept.
			if (directory != null) {
				model.Directories = new[] { directory.Id };
			}

			var result = _localDocumentService.Upload (files, CurrentIdentity.User, model);
			return Ok (result);
		}

		/// <summary>
		/// Returns the first directory of the matching type for the current user. It returns null
		/// when the repository finds none, or when the media type has no case below, such as Media.
		/// </summary>
		private DocumentDirectory? GetDocumentDirectory (MediaType mediaType)
		{
			DocumentDirectory? root = null;

			switch (mediaType) {
			case MediaType.Photo:
				root = _documentDirectoryRepository.Get (new GetDocumentDirectory {
					Type = DirectoryType.Photo,
					User = CurrentIdentity.User
				}).FirstOrDefault ();
				break;
			case MediaType.Video:
				root = _documentDirectoryRepository.Get (new GetDocumentDirectory {
					Type = DirectoryType.Video,
					User = CurrentIdentity.User
				}).FirstOrDefault ();
				break;
			case MediaType.Audio:
				root = _documentDirectoryRepository.Get (new GetDocumentDirectory {
					Type = DirectoryType.Audio,
					User = CurrentIdentity.User
				}).FirstOrDefault ();
				break;
			}

			return root;
		}

		/// <summary>
		/// Collects the directories found for a media type and skips lookups that return null, so
		/// the list may be empty.
		/// </summary>
		private List<DocumentDirectory> GetDocumentDirectories (MediaType mediaType)
		{
			var list = new List<DocumentDirectory> ();

			switch (mediaType) {
			case MediaType.Photo:
				var photo = GetDocumentDirectory (MediaType.Photo);
				if (photo != null) {
					list.Add (photo);
				}
				break;
			case MediaType.Video:
				var videoPhoto = GetDocumentDirectory (MediaType.Photo);
				if (videoPhoto != null) {
					list.Add (videoPhoto);
				}
				break;
			case MediaType.Media:
				var videoPhoto2 = GetDocumentDirectory (MediaType.Audio);
				if (videoPhoto2 != null) {
					list.Add (videoPhoto2);
				}

				var videoPhoto3 = GetDocumentDirectory (MediaType.Audio);
				if (videoPhoto3 != null) {
					list.Add (videoPhoto3);
				}
				break;
			case MediaType.Audio:
				var audio = GetDocumentDirectory (MediaType.Audio);
				if (audio != null) {
					list.Add (audio);
				}
				break;
			}

			return list;
		}
	}
}
