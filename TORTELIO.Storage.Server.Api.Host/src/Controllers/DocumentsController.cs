/*
 * Exposes document operations as an authenticated HTTP API, mostly by checking query or body
 * input, attaching the caller taken from the base controller, and passing the work to the local or
 * general document service, the link service or the repositories. Actions that change directory
 * contents clear the shared directory-listing cache after the service call, so later listings are
 * rebuilt. Deletion uses a second, short-lived cache to skip repeated requests for the same id.
 * Editing flows create or reuse share links, ask the link service for an editor payload and record
 * a user action. The document server later posts back to UploadCallback, which maps the reported
 * editors to users and uploads the saved file through the link named by the callback key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Api.Host.Models.Documents;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.V2;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Common.Helpers;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using LinkLifeTimeType = TORTELIO.Storage.Server.Contracts.Entities.LinkLifeTimeType;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.UserActions.Entities;
using TORTELIO.Storage.Server.Services;
using TORTELIO.Storage.Server.Services.Documents;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;
using TORTELIO.Storage.Server.Services.Impl.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.UserActions;
using TORTELIO.Storage.Server.Services.Impl;
using TORTELIO.Storage.Server.Services.UserActions;
using MessageKeys = TORTELIO.Storage.Server.Common.MessageKeys;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
	/// <summary>
	/// Authorization applies to every action except those marked AllowAnonymous; those actions read
	/// CurrentUser, which can then be null, as their null checks show.
	/// </summary>
	[Authorize]
	[Route("api/v1/[controller]")]
	public class DocumentsController : BaseController2
	{
		private readonly ILocalDocumentService _localDocumentService;
		private readonly ILinkService _linkService;
		private readonly IUserRepository _userRepository;
		private readonly IDocumentService _documentService;
		private readonly IMessageSettingsService _messageSettingsService;
		private readonly ILinkItemRepository _linkItemRepository;
		private readonly ILocalLogger _localLogger;
		/// <summary>
		/// Holds keys of the form doc_{id} for recently deleted documents; Delete checks and sets
		/// them to skip repeats.
		/// </summary>
		private readonly ICache<string, string> _cacheDelete;
		private readonly IUserActionService _actionService;
		private readonly IDeviceManager _deviceManager;
		/// <summary>
		/// Directory listing cache, cleared as a whole by ClearCache after create, delete, restore
		/// and move.
		/// </summary>
		private readonly ICache<string, List<DocumentDirectoryDataModel>> _cache;
		/// <summary>
		/// Verifies signed callbacks in UploadCallback when Enabled is true.
		/// </summary>
		private readonly IJwtManager _jwtManager;
		/// <summary>
		/// Composite format template used by OldLink: {0} is replaced with the target URL, and the
		/// page's script sends the browser there.
		/// </summary>
		private string _html = "<html><body><form><div></div></form><script>window.location.replace(\"{0}\"); </script></body></html>";

		public DocumentsController(
			ILocalDocumentService localDocumentService,
			ILinkService linkService, IUserRepository userRepository,
			IDocumentService documentService,
			IMessageSettingsService messageSettingsService,
			ILinkItemRepository linkItemRepository,
			ILocalLogger localLogger,
			ICache<string, string> cacheDelete, IUserActionService actionService,
			IDeviceManager deviceManager, ICache<string, List<DocumentDirectoryDataModel>> cache,
			IJwtManager jwtManager
			)
		{
			_localDocumentService = localDocumentService;
			_linkService = linkService;
			_userRepository = userRepository;
			_documentService = documentService;
			_messageSettingsService = messageSettingsService;
			_linkItemRepository = linkItemRepository;
			_localLogger = localLogger;
			_cacheDelete = cacheDelete;
			_actionService = actionService;
			_deviceManager = deviceManager;
			_cache = cache;
			_jwtManager = jwtManager;
		}

		[HttpPost]
		public IActionResult Get([FromBody] TORTELIO.Storage.Server.Api.Host.Models.Documents.DocumentRequestModel request)
		{
			// Passes the body model and the caller to the local document service and returns its
			// result unchanged.
			return Ok(_localDocumentService.Get(request, CurrentIdentity.User));
		}

		[HttpGet]
		[Route("")]
		public IActionResult Get(long id)
		{
			return Ok(_localDocumentService.Get(id, CurrentIdentity.User));
		}

		[HttpGet]
		[Route("OldLink")]
		public IActionResult OldLink(long id)
		{
			// Resolves the id to use in the legacy page address, then builds a page that redirects
			// to it.
			var oldId = _localDocumentService.GetOldLink(id, CurrentIdentity.User);
			// Prefers the configured site URL setting and falls back to the request's host
			// component.
			var hostUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, Request.Host.ToUriComponent());
			// Returns HTML with status 200 rather than a redirect status, so the page's script
			// performs the navigation; for example, oldId 42 gives {hostUrl}/doc.html?id=42.
			var html = new ContentResult
			{
				Content = string.Format(_html, hostUrl + $"/doc.html?id={oldId}"),
				ContentType = "text/html",
				StatusCode = 200
			};
			return html;
		}

		[HttpGet]
		[Route("Versions")]
		public IActionResult GetVersions(long id, long? fileId = null, int? offset = null, int? count = null)
		{
			// Filtering and paging are done in memory on the full version list returned by the
			// service.
			var result = _documentService.GetVersions(id, CurrentIdentity.User);
			if (fileId.HasValue)
				result = result.Where(x => x.FileId == fileId.Value).ToList();
			// Paging applies only when offset or count is given, and the missing one defaults to 0
			// or 20. So offset=40 alone returns items 41 to 60, while giving neither returns the
			// whole list.
			if (count.HasValue || offset.HasValue)
			{
				result = result.Skip(offset ?? 0).Take(count ?? 20).ToList();
			}

			return Ok(result);
		}


		[HttpGet]
		[Route("Search")]
		public IActionResult Search(string text, long? directoryId = null, SearchField field = SearchField.Name)
		{
			return Ok(_localDocumentService.Search(text, CurrentIdentity.User, directoryId, field));
		}

		[HttpGet]
		[Route("Read")]
		public IActionResult Read(long id)
		{
			return Ok(_localDocumentService.Read(id, CurrentIdentity.User, false));
		}

		[HttpPost]
		[Route("ShareBulk")]
		public IActionResult ShareBulk([FromBody] MassDocumentRequest[] request)
		{
			// A missing body returns 400. Items are then validated and queued one at a time, so an
			// invalid item throws after the earlier items were already queued.
			if (request == null)
				return BadRequest();

			foreach (var item in request)
			{
				ShareMethod(item);
			}

			return Ok(true);
		}

		[HttpPost]
		[Route("Action")]
		public IActionResult SaveAction([FromBody] TORTELIO.Storage.Server.Services.Impl.Documents.Entities.DocumentServerActionRequest request)
		{
			if (request == null)
				return BadRequest();
			// Any User value sent in the body is replaced with the authenticated caller before
			// saving.
			request.User = CurrentUser;
			return Ok(_documentService.SaveAction(request));
		}

		[HttpPost]
		[Route("Share")]
		public IActionResult Share([FromBody] MassDocumentRequest request)
		{
			ShareMethod(request);
			return Ok(true);
		}

		/// <summary>
		/// Shared by Share and ShareBulk. Validation runs before mapping, so the AccessType.Value
		/// read in MapAndSaveShare always has a value.
		/// </summary>
		private void ShareMethod(MassDocumentRequest request)
		{
			ValidateShare(request);
			MapAndSaveShare(request);
		}

		private static void ValidateShare(MassDocumentRequest request)
		{
			// Failures throw ApiException with InvalidData instead of returning a result. At least
			// one of ToUserIds and ToRoleIds must be non-null; empty collections still pass.
			if (request == null)
				throw new ApiException(ApiStatusCode.InvalidData, "Request can not be empty");
			if (request.Ids == null)
				throw new ApiException(ApiStatusCode.InvalidData, "Ids can not be empty");
			if (request.ToUserIds == null && request.ToRoleIds == null)
				throw new ApiException(ApiStatusCode.InvalidData, "ToUserIds or ToRoleIds can not be empty");
			if (!request.AccessType.HasValue)
				throw new ApiException(ApiStatusCode.InvalidData, "AccessType can not be empty");
		}


		private void MapAndSaveShare(MassDocumentRequest request)
		{
			// Ids is copied into a new list, while the user and role ids are passed on as given,
			// and either of them may be null.
			var document = new ShareEntityRequest
			{
				User = CurrentUser,
				Ids = request.Ids.ToList(),
				UserIds = request.ToUserIds,
				EntityType = EntityTypes.Document,
				Type = request.AccessType.Value,
				RoleIds = request.ToRoleIds,
				Notify = request.Notify
			};
			// Hands the request to the service's queueing method; the Ok(true) returned by callers
			// means only that this call did not throw.
			_documentService.ShareEntityQueue(document);
		}


		[HttpPost]
		[Route("UnShareBulk")]
		public IActionResult UnShareBulk([FromBody] MassDocumentRequest[] request)
		{
			// Same pattern as ShareBulk: a null body gives 400, and each item is validated and
			// unshared in order.
			if (request == null)
				return BadRequest();

			foreach (var item in request)
			{
				UnShareMethod(item);
			}

			return Ok();
		}

		[HttpPost]
		[Route("UnShare")]
		public IActionResult UnShare([FromBody] MassDocumentRequest request)
		{
			UnShareMethod(request);
			return Ok();
		}

		private void UnShareMethod(MassDocumentRequest request)
		{
			// Reuses the share validation, so AccessType is required here even though the unshare
			// request built below does not set Type.
			ValidateShare(request);
			var document = new ShareEntityRequest
			{
				User = CurrentUser,
				Ids = request.Ids.ToList(),
				UserIds = request.ToUserIds,
				Notify = request.Notify,
				RoleIds = request.ToRoleIds,
				EntityType = EntityTypes.Document
			};
			_documentService.UnShareEntity(document);
		}

		[HttpGet]
		[Route("GetShares")]
		public IActionResult GetShares()
		{
			return Ok(_localDocumentService.GetShares(CurrentUser));
		}

		[HttpDelete]
		[Route("")]
		public IActionResult Delete(long id)
		{
			// Wraps the single id in a mass request with IgnoreCache false, so it goes through the
			// same repeat check as the POST.
			return Delete(new MassDocumentRequest { Ids = new[] { id } });
		}

		[HttpPost]
		[Route("Delete")]
		public IActionResult Delete([FromBody] MassDocumentRequest request)
		{
			if (request?.Ids == null)
				return BadRequest();
			var forDeleteList = new List<long>();
			foreach (var id in request.Ids)
			{
				// Per-id key in the delete cache; if the key exists, the id is dropped from this
				// call unless IgnoreCache is set.
				var key = $"doc_{id}";
				if (request.IgnoreCache || !_cacheDelete.IsExists(key))
				{
					forDeleteList.Add(id);
					// Marks the id as being deleted, with a lifetime of 5 in the cache's own unit,
					// so repeating the request within that window leaves this id out.
					_cacheDelete.SetValue(key, id.ToString(), 5);
				}
			}
			// Called even when every id was filtered out, in which case the array is empty.
			// Example: with Ids [7, 8], doc_7 cached and IgnoreCache false, only 8 is deleted.
			var result = _documentService.DeleteDocument(forDeleteList.ToArray(), CurrentIdentity.User, false);
			// Listings may contain the deleted documents, so the whole listing cache is dropped,
			// not only the affected directories.
			ClearCache();
			return Ok(result);
		}

		private void ClearCache()
		{
			// Removes every entry of the directory listing cache.
			_cache.Clear();
		}

		[HttpGet]
		[Route("SharedUsers")]
		public IActionResult GetShared(long id)
		{
			return Ok(_localDocumentService.GetSharedUsers(CurrentUser, id));
		}

		[HttpPost]
		[Route("Restore")]
		public IActionResult Restore([FromBody] MassDocumentRequest request)
		{
			if (request?.Ids == null)
				return BadRequest("IDs is empty");
			// ToDirectoryId may be null and is passed to the service as is.
			var result = _documentService.RestoreDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId);
			ClearCache();
			return Ok(result);
		}

		[HttpPost]
		[Route("Create")]
		public IActionResult Create([FromBody] CreateDocumentRequest request)
		{
			// DirectoryId is required; a null body also gives 400 through the null-conditional
			// operator.
			if (request?.DirectoryId == null)
				return BadRequest("DirectoryId is empty");
			var result = _localDocumentService.Create(request, CurrentUser);
			ClearCache();
			return Ok(result);
		}

		[HttpPost]
		[Route("Move")]
		public IActionResult Move([FromBody] MassDocumentRequest request)
		{
			if (request?.Ids == null)
				return BadRequest("Ids is empty");
			// Both the ids and a target directory are required before moving.
			if (request?.ToDirectoryId == null)
				return BadRequest("ToDirectoryId is null");
			var result = _documentService.MoveDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId);
			ClearCache();
			return Ok(result);
		}

		[HttpPost]
		[Route("Conflict")]
		public IActionResult Conflict([FromBody] MassDocumentRequest request)
		{
			if (request?.Ids == null)
				return BadRequest("Ids is empty");
			if (request?.ToDirectoryId == null)
				return BadRequest("ToDirectoryId is null");
			// Checks conflicts for the same inputs as Move but changes nothing, so no cache clear
			// follows.
			return Ok(_documentService.CheckConflictDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId));
		}

		[HttpGet]
		[Route("IsExists")]
		public IActionResult IsExists(string name, long directoryId)
		{
			if (string.IsNullOrEmpty(name))
				return BadRequest("name is empty");
			// Zero is rejected as a directory id; negative values pass through to the service.
			if (directoryId == 0)
				return BadRequest("directoryId can not be zero");
			return Ok(_documentService.IsExistsInDirectory(directoryId, name, CurrentIdentity.User));
		}

		[HttpGet]
		[Route("GetIdByName")]
		public IActionResult GetIdByName(string name, long directoryId)
		{
			if (string.IsNullOrEmpty(name))
				return BadRequest("name is empty");
			if (directoryId == 0)
				return BadRequest("directoryId can not be zero");
			var result = _documentService.GetIdByName(directoryId, name, CurrentIdentity.User);
			// Wraps the id in an anonymous object, so the JSON body has the shape {"result": ...}.
			return Ok(new { result });
		}

		[HttpGet]
		[Route("Rename")]
		public IActionResult Rename(long id, string name)
		{
			// Rejects non-positive ids and empty names before renaming.
			if (id <= 0)
				return BadRequest("Id can not be less than 0");
			if (string.IsNullOrEmpty(name))
				return BadRequest("Name can not be empty " + name);
			return Ok(_documentService.RenameDocument(id, name, CurrentIdentity.User));
		}

		[HttpGet]
		[Route("Copy")]
		public IActionResult Copy(long id, long? directoryId = null, string name = null)
		{
			if (id <= 0)
				return BadRequest("Id can not be 0");
			// Builds a copy request for a single id; directoryId and name may be null and are
			// passed on as given.
			var request = new DocumentCopyRequest
			{
				DirectoryId = directoryId,
				Ids = new List<long> { id },
				Name = name,
				User = CurrentUser
			};
			var result = _localDocumentService.Copy(request);
			// Returns only the first copy result, or null if the service returned none.
			return Ok(result.FirstOrDefault());
		}

		[HttpPost]
		[Route("Copy")]
		public IActionResult Copy([FromBody] DocumentCopyRequestModel request)
		{
			if (request == null)
				return BadRequest("Request can not be empty");
			// Rejects a body without ids, then maps the model's ToDirectoryId onto the service
			// request's DirectoryId.
			if (!request.Ids.FastAny())
				return BadRequest("Ids can not be empty");
			var requestCopy = new DocumentCopyRequest
			{
				User = CurrentUser,
				DirectoryId = request.ToDirectoryId,
				Ids = request.Ids,
				Name = request.Name
			};
			return Ok(_localDocumentService.Copy(requestCopy));
		}

		[HttpGet]
		[Route("Favorite")]
		public IActionResult Favorite(long id, int status)
		{
			// status is passed to the service unchanged.
			return Ok(_localDocumentService.Favorite(id, status, CurrentIdentity.User));
		}
		
		[HttpGet]
		[Route("GenerateLink")]
		public IActionResult GenerateLink(long id, EntityTypes type = EntityTypes.Document, LinkLifeTimeType lifeTime = LinkLifeTimeType.Auto, AccessType accessType = AccessType.Reader)
		{
			// Creates a link with the entity type, lifetime and access chosen by the caller, with
			// no previous link. The defaults give a reader link to a document with Auto lifetime.
			var result = _linkService.CreateLink(new LinkItem
			{
				EntityId = id,
				LifeTime = lifeTime,
				AccessType = accessType,
				EntityType = type
			}, CurrentUser, null);
			return Ok(result);
		}

		[AllowAnonymous]
		[HttpGet]
		[Route("Download")]
		public IActionResult Download(long id, bool download = true, bool offline = false, long? fileId = null, string uid = null)
		{
			// Anonymous access is allowed here, so CurrentUser may be null and uid is handed on
			// for link-based access. The offline path does not take fileId.
			if (offline)
				return _localDocumentService.DownloadOffline(id, CurrentUser, true, download, uid);
			// The service returns action results that are passed back directly, not wrapped in Ok.
			return _localDocumentService.Download(id, CurrentUser, true, download, fileId, uid);
		}

		[HttpGet]
		[Route("ChangeType")]
		public IActionResult ChangeType(long id, DocumentType type)
		{
			return Ok(_documentService.ChangeType(id, type, CurrentUser));
		}

		[HttpGet]
		[Route("ChangeVersion")]
		public IActionResult ChangeVersion(long id, long fileId)
		{
			return Ok(_documentService.ChangeVersion(id, fileId, CurrentUser));
		}

		[AllowAnonymous]
		[HttpGet]
		[Route("Convert")]
		public IActionResult Convert(long id, string type = "pdf", string uid = null)
		{
			// type defaults to pdf, and the converted file id is returned in an object with a
			// fileId property.
			var fileId = _localDocumentService.Convert(id, type, CurrentUser, uid);
			return Ok(new { fileId });
		}

		[HttpPost]
		[Route("Upload")]
		[RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = long.MaxValue)]
		[DisableRequestSizeLimit]
		[RequestSizeLimit(long.MaxValue)]
		[AllowAnonymous]
		public IActionResult Upload2([FromForm] FileUploadRequest request, [FromQuery] string uid = null)
		{
			// The action accepts anonymous calls and lifts the size limits to their maximum; the
			// check below requires either a caller or link access.
			if (request == null)
				return BadRequest("Request is null");
			// Document info is read from request headers first; DirectoryType and DocumentId from
			// the form override it when present.
			var documentInfo = DocumentUploadHelpers.ParseHeader(Request);
			if (request.DirectoryType != null)
				documentInfo.DirectoryType = request.DirectoryType;
			if (request.DocumentId != null)
				documentInfo.DocumentId = request.DocumentId;
			var user = CurrentUser;
			// A uid in the query takes precedence over the form's DirectoryUid.
			if (string.IsNullOrWhiteSpace(uid))
				uid = request.DirectoryUid;
			if (!string.IsNullOrWhiteSpace(uid))
			{
				// With a uid, the link is resolved for the caller, and the device manager looks up
				// or adds a device for the agent returned by AddDeviceUid.
				documentInfo.AccessByLink = _linkService.GetLink(uid, user, true);
				var hostDomain = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
				var agent = AddDeviceUid(hostDomain);
				documentInfo.Device = _deviceManager.GetOrAddDevice(agent);
			}
			//If guest user and has access via link
			if (user == null && documentInfo.AccessByLink == null)
			{
				// Rejects the upload only when there is neither an authenticated user nor link
				// access.
				throw new ApiException(ApiStatusCode.NotAcceptable, "Can not upload file " + uid);
			}

			//Process multipart upload
			if (request?.File == null)
			{
				// When no form file is bound, the body is read as a streamed multipart request
				// instead.
				var fileResult = MultipartRequestHelper.Multipart(Request, ModelState);
				try
				{
					return Ok(_localDocumentService.Upload(fileResult, user, documentInfo));
				}
				finally
				{
					// The empty using block disposes the multipart stream after the upload,
					// whether the upload succeeded or threw.
					if (fileResult?.Stream != null)
						using (fileResult?.Stream)
						{
						}
				}
			}
			else
			{
				// Only the form-file path takes DirectoryId from the form; the multipart path uses
				// the header info alone.
				if (request.DirectoryId != null)
					documentInfo.Directories = new[] { request.DirectoryId.Value };
				return Ok(_localDocumentService.Upload(request.File, user, documentInfo));
			}
		}

		[HttpGet]
		[Route("Upload")]
		[RequestFormLimits(ValueLengthLimit = int.MaxValue, MultipartBodyLengthLimit = int.MaxValue)]
		[DisableRequestSizeLimit]
		[RequestSizeLimit(int.MaxValue)]
		public IActionResult Upload(string url, long? id = null, string uid = null)
		{
			var user = CurrentUser;
			if (id.HasValue)
			{
				// An explicit id takes precedence over uid. The last argument is false here,
				// whereas UploadCallback passes true when the status is 2.
				return Ok(_localDocumentService.Upload(url, id.Value, user, null, true, false));
			}

			if (!string.IsNullOrEmpty(uid))
			{
				// The uid route requires an editor link; any other outcome, including having
				// neither id nor uid, returns 404.
				var link = _linkItemRepository.GetLink(uid, AccessType.Editor);
				if (link != null && link.AccessType == AccessType.Editor)
				{
					return Ok(_localDocumentService.Upload(url, link.EntityId, user, null, true, false));
				}
			}

			return StatusCode(404);
		}


		[AllowAnonymous]
		[HttpGet]
		[Route("EditRights")]
		public IActionResult EditRights(long? id = null, string uid = null, string password = null, EditorType editorType = EditorType.Desktop)
		{
			// There are three cases. An id without a uid opens the document with the caller's own
			// rights. An id with a folder link derives a 24-hour document link from that link. A
			// uid, given or derived, is served only if its lifetime is AutoAccess.
			var user = CurrentUser;
			LinkItem lastLink = null;
			LinkItem oldLink = null;
			if (id.HasValue)
			{
				// An anonymous caller must supply a uid when asking by id.
				if (user == null && string.IsNullOrEmpty(uid))
				{
					throw new ApiException(ApiStatusCode.UnAuthorized, $"Can not access to document without auth token {id}");
				}

				if (!string.IsNullOrEmpty(uid))
				{
					oldLink = _linkService.GetLink(uid);
					// For a folder link, a document-scoped link is created that copies its access,
					// user and password; a missing expiry falls back to one day from now.
					if (oldLink.EntityType == EntityTypes.Folder)
					{
						var newLinkItem = new LinkItem
						{
							EntityId = id.Value,
							LifeTime = LinkLifeTimeType.Hour24,
							AccessType = oldLink.AccessType,
							EntityType = EntityTypes.Document,
							ExpirationDate = oldLink.ExpirationDate ?? DateTime.UtcNow.AddDays(1),
							UserId = oldLink.UserId,
							Password = oldLink.Password
						};
						lastLink = newLinkItem;
						var link = _linkService.CreateLink(newLinkItem, user, oldLink);
						// Processing continues below with the new link's uid, and lastLink keeps
						// its access so it can be applied later.
						uid = link.Uid;
					}
				}
				else
				{
					// Authenticated path, which uses the caller's maximum access to the document.
					return GetEditRightsById(id.Value, user, editorType);
				}
			}

			if (!string.IsNullOrEmpty(uid))
			{
				// Reuses the link already fetched in the folder case, otherwise looks it up by
				// uid.
				oldLink = oldLink ?? _linkService.GetLink(uid);

				// Only AutoAccess links are served; any other link falls through to 404.
				if (oldLink != null && oldLink.LifeTime == LinkLifeTimeType.AutoAccess)
				{
					// Fetches the link again by uid; this instance is the one changed below and
					// used in the payload.
					var link = _linkService.GetLink(uid);
					var doc = _documentService.GetDocuments(new List<long> { link.EntityId }).FirstOrDefault();

					if (doc == null)
					{
						throw new ApiException(ApiStatusCode.NotFountDocument, $"Document not found {id}");
					}

					if (lastLink != null)
					{
						// Applies the access of the derived document link to the fetched link.
						link.AccessType = lastLink.AccessType;
					}

					// Pins the link to the document's current file as its version.
					link.Version = doc.FileId;
					if (link.LifeTime == LinkLifeTimeType.AutoAccess)
					{

						// Gives the link a key from GetKey and registers a 24-hour document link
						// with the fetched link as the previous one.
						link.Uid = link.GetKey();
						var lt = new LinkItem
						{
							EntityId = link.EntityId,
							LifeTime = LinkLifeTimeType.Hour24,
							AccessType = link.AccessType,
							EntityType = EntityTypes.Document,
						};
						_linkService.CreateLink(lt, user, link);
					}

					// Records who is opening the document: the caller's id, or the anonymous flag
					// when no user is signed in.
					if (user != null)
					{
						link.UserId = user.Id;
					}
					else
					{
						link.IsAnonymous = true;
					}

					var map = _linkService.GetMapLink(link);
					var request = new GetPayloadRequest
					{
						Id = id,
						Link = link,
						User = user,
						DataModel = map,
						EditorType = editorType
					};
					// The editor response is built before the password check but is returned only
					// after it. When the link has a password, the SHA-1 hash of the given password
					// must match it; otherwise 406 with HasPassword true is returned and nothing
					// is logged.
					var response = _linkService.GetEditResponse(request);
					if (!string.IsNullOrEmpty(link.Password) && link.Password != password.GetSha1Hash())
						return StatusCode(406, new { HasPassword = true });

					// Records the open by external link, with user id -1 for anonymous callers.
					_actionService.Save(new List<UserActionData>
					{
						new UserActionData
						{
							UserId = user?.Id ?? -1,
							Type = UserActionType.DownloadDocumentPublicWarning,
							Date = DateTime.UtcNow,
							Obj = new DocumentOpenUserActionJson
							{
								Request = request,
								Response = response,
								Document = request.Document,
								Link = link,
								Context = CurrentUser?.ApiContext
							},
							Description = "Документ открыт по внешней ссылке " + uid
						}
					});

					return Ok(response);
				}

				// A link that is missing or not AutoAccess gives 404.
				return NotFound("uid not found " + uid);
			}

			return BadRequest("Id or Uid can not be empty");
		}

		private IActionResult GetEditRightsById(long id, User currentUser, EditorType editorType)
		{
			// Looks up the caller's highest access to the document; null or None is rejected with
			// NotAcceptable.
			var access = _documentService.GetMaxRightsDocuments(currentUser, id, EntityTypes.Document);
			if (access == null || access == AccessType.None)
			{
				throw new ApiException(ApiStatusCode.NotAcceptable, $"User {currentUser.Id} does not have access to doc {id}");
			}

			// Creates a link with Guid lifetime that carries exactly that access.
			var itemLink = new LinkItem
			{
				EntityId = id,
				LifeTime = LinkLifeTimeType.Guid,
				AccessType = access.Value,
				EntityType = EntityTypes.Document,
			};
			var link = _linkService.CreateLink(itemLink, currentUser, null);
			// Unlike the uid path, the payload gets the unsaved itemLink as Link and the link
			// returned by CreateLink as DataModel.
			var request = new GetPayloadRequest
			{
				Id = id,
				Link = itemLink,
				User = currentUser,
				DataModel = link,
				EditorType = editorType
			};
			var response = _linkService.GetEditResponse(request);
			_actionService.Save(new List<UserActionData>
			{
				new UserActionData
				{
					// Falls back to the link's user id, then to -1, when there is no caller.
					UserId = currentUser?.Id ?? itemLink?.UserId ?? -1,
					Type = UserActionType.OpenDocument,
					Date = DateTime.UtcNow,
					Obj = new DocumentOpenUserActionJson
					{
						Request = request,
						Response = response,
						Document = request.Document,
						Link = itemLink,
						Context = currentUser?.ApiContext
					},
					Description = $"Документ открыт по внутренней ссылке {id}"
				}
			});
			return Ok(response);
		}

		/// <summary>
		/// callback url
		/// </summary>
		[AllowAnonymous]
		[HttpPost]
		[Route("UploadCallback")]
		public IActionResult UploadCallback([FromBody] FileUploadCallbackRequest request)
		{
			// Starts from the current user, if any; the loop below may replace it with a resolved
			// editor.
			var user = CurrentUser;
			var users = new List<User>();
			EncryptAccessInfo accessInfo = null;
			try
			{
				// With files.docservice.secret set the document server signs its callbacks: only the
				// fields of a token that verifies (in the body, else the Authorization header) are taken.
				if (_jwtManager.Enabled)
				{
					var json = _jwtManager.Decode(request.Token ?? Request.Headers["Authorization"].ToString().Replace("Bearer ", string.Empty));
					// This rejection is caught below and reported as error 1 rather than as an
					// HTTP error status.
					if (string.IsNullOrEmpty(json))
						throw new ApiException(ApiStatusCode.Unauthorized, "UploadCallback: the callback is not signed");
					var signed = JObject.Parse(json);
					// The claims may be nested under payload or sit at the top level; either shape
					// is mapped onto the request type, replacing the posted body.
					request = (signed["payload"] ?? signed).ToObject<FileUploadCallbackRequest>();
				}

				switch (request.Status)
				{
					// Statuses 2 and 6 both save the file at Url; only status 2 passes isEditing
					// true.
					case 2:
					case 6:
						var changes = request.History?.Changes;
						if (changes != null)
						{
							foreach (var change in changes)
							{
								var userId = change?.User?.Id;
								var id = 0L;
								// Each user found by a numeric id is added to users and becomes
								// user, so the last editor found wins.
								if (long.TryParse(userId, out id))
								{
									//If user id 
									user = _userRepository.Get(id);
									if (user != null)
										users.Add(user);
								}
								else
								{
									//If user link token
									var encryptInfo = _linkService.GetEncryptAccessInfo(userId);
									if (encryptInfo != null)
									{
										// A link token replaces accessInfo and user only when its
										// access is strictly higher than the best so far, so later
										// tokens with equal access are ignored.
										if (accessInfo == null || accessInfo.AccessType < encryptInfo.AccessType)
										{
											accessInfo = encryptInfo;
											user = _userRepository.Get(accessInfo.UserId);
											if (user != null)
												users.Add(user);
										}
									}
								}
							}
						}

						var isEditing = request.Status == 2;
						_localLogger.Info("UploadCallback: " + JsonConvertHelper.Serialize(request));
						_localLogger.Info($"UploadCallback url: {request.Url};{request.Key}; {accessInfo?.AccessType};{accessInfo?.UserId}");
						// Editors are formatted as id;name pairs joined by commas, for example
						// "5;A,9;B", for the logs and the action record.
						var userNames = string.Join(",", users.Select(x => $"{x.Id};{x.Name}"));
						var uid = request.Key;
						// Key is used as the link uid; without both a key and a URL nothing is
						// uploaded, yet error 0 is still returned.
						if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(request.Url))
						{
							var link = _linkService.GetLink(uid, user, false);

							if (link != null)
							{
								// Uploads the file at Url into the document the link points to,
								// passing the editing flag.
								var document = _localDocumentService.Upload(request.Url, link.EntityId, user, null, true, isEditing).FirstOrDefault();
								_actionService.Save(new List<UserActionData>
								{
									new UserActionData
									{
										// Falls back to the link's user when no editor was
										// resolved.
										UserId = user?.Id ?? link.UserId,
										Type = UserActionType.EditDocument,
										EntityType = EntityTypes.Document,
										Date = DateTime.UtcNow,
										Obj = new DocumentEditUserActionJson
										{
											Request = request,
											Link = link,
											Users = userNames,
											Context = Request.GetApiContext(),
											DocumentId = link.EntityId,
											DocumentName = document?.Name
										},
										Description = $"Редактирование документа {link.EntityId}",
									}
								});
								_localLogger.Warn("UploadCallback document uploaded " + request.Url + "; " + uid + ";Users:" + userNames);
							}
							else
							{

								// A missing link throws, and the catch below turns this into error
								// 1.
								throw new Exception("UploadCallback: Document can not be save because link does not found:" + uid + "; " +
								                    request.Url + ";Users:" + userNames);
							}
						}
						break;
					case 4:
						//Close editor without change
						break;
				}

				// error 0 acknowledges the callback, also for status 4 and for any unlisted
				// status.
				return Ok(new { error = 0 });
			}
			catch (Exception e)
			{
				// Every failure, including an unsigned callback, still returns HTTP 200 with error
				// 1 and the exception message.
				_localLogger.Error($"Can not upload {request.Url};{e.Message}", e);
				//Return error does not set document to MustForceSave
				//If return error != 0 or does not return anything then onlyoffice tries
				//send a result again until it gets error = 0
				return Ok(new { error = 1, message = e.Message });
			}
		}
	}
}
