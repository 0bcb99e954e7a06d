/*
 * Exposes the user's mail over HTTP under api/v1/Email: the folder tree, message listing and
 * search, read, favorite and label flags, moving and deleting, drafts and sending, attachment
 * download, and mailbox account setup. Each action reads CurrentUser from the base controller and
 * passes it to the email, folder, draft, calendar or user service, which does the actual work.
 * Many operations come in pairs. A GET form takes one id and wraps it in a one-element array or
 * list, and a POST form takes a MassEmailOperation body; both call the same service method.
 * Actions that return mailbox accounts clear the password, and sometimes server details, before
 * responding.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.Mappings;
using TORTELIO.Storage.Server.Services.Users;
using Microsoft.AspNetCore.Authorization;
using TORTELIO.Storage.Server.Contracts.Helpers;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Emails;
namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{
    /// <summary>
    /// Every action needs an authenticated caller, except CheckEmailByServer, which is marked
    /// AllowAnonymous.
    /// </summary>
    [Authorize]
    [Route ("api/v1/[controller]")]
    public class EmailController: BaseController
    {
        /// <summary>
        /// Used only by LinkEvent, to parse calendar attachments.
        /// </summary>
        readonly IDavCalendarService _davCalendarService;

        readonly IEmailService _emailService;

        readonly IEmailFolderService _emailFolderService;

        /// <summary>
        /// Used only by Emails, to load a user other than the caller.
        /// </summary>
        readonly IUserService _userService;

        public EmailController(
            IDavCalendarService davCalendarService,
            IEmailService emailService,
            IEmailFolderService emailFolderService,
            IUserService userService
            )
        {
            _davCalendarService = davCalendarService;
            _emailService = emailService;
            _emailFolderService = emailFolderService;
            _userService = userService;
        }

        [HttpGet("Folders")]
        public ActionResult<System.Collections.Generic.List<EmailFolder>> Folders(long? id)
        {
            // The tree comes from the folder service for the current user; the id argument is not
            // passed on.
            return Ok(_emailFolderService.GetFoldersTree(CurrentUser));
        }


        [HttpPut("FoldersStatus")]
        public IActionResult FoldersStatus(long id, EmailFolderStatus status)
        {
            // Responds with an empty 200 and no payload from the service.
            _emailFolderService.UpdateStatus(id, status, CurrentUser);
            return Ok();
        }


        [HttpPut("RevokeMessage")]
        public IActionResult RevokeMessage([FromBody]MassEmailOperation request)
        {
            // A body without Ids gets a 400 before any message is touched.
            if (request.Ids == null)
            {
                return BadRequest();
            }

            // Messages are revoked one at a time, and the response is true once every id has been
            // processed.
            foreach (var id in request.Ids)
            {
                var result = _emailService.RevokeEmailMessage(id, CurrentUser);
            }

            return Ok(true);
        }

        [HttpGet("Messages")]
        public IActionResult Messages(
            long? folderId,
            int offset = 0,
            int size = 30,
            string orderField = null,
            int? sortOrder = null,
            string query = null)
        {
            // sortOrder maps as follows: 1 gives Asc, any other value gives Desc, and absent gives
            // Asc. For example, sortOrder=0 or 2 both sort descending.
            var getEmailMessageRequest = new GetEmailMessageRequest
            {
                User = CurrentUser,
                FolderId = folderId,
                Offset = offset,
                Size = size,
                SortOrderField = orderField,
                SortOrder = sortOrder.HasValue ? sortOrder.Value == 1 ? TORTELIO.Storage.Server.Contracts.SortMode.Asc : TORTELIO.Storage.Server.Contracts.SortMode.Desc : TORTELIO.Storage.Server.Contracts.SortMode.Asc
            };

            // A non-empty query turns the listing into a search. FolderId is cleared, so the
            // search request carries no folder, and the service receives only the query text.
            if (!string.IsNullOrEmpty(query))
            {
                getEmailMessageRequest.FolderId = null;
                getEmailMessageRequest.SearchContext = new SearchEmailContext
                {
                    Query = query
                };
            }

            return Ok(_emailService.GetMessages(getEmailMessageRequest));
        }


        [HttpGet("GetChildrenMessages")]
        public IActionResult GetChildrenMessages(long id)
        {
            // Despite the route name, this calls the GetMessage overload that takes only an id and
            // the user.
            return Ok(_emailService.GetMessage(id, CurrentUser));
        }


        [HttpPost("Counters")]
        public IActionResult Counters([FromBody]TORTELIO.Storage.Server.Contracts.Emails.GetEmailMessageRequest request)
        {
            if (request == null)
            {
                return BadRequest("Request can not be null or empty");
            }

            // The caller's identity replaces any User supplied in the body, so counters are always
            // computed for the signed-in user.
            request.User = CurrentUser;
            return Ok(_emailService.GetCounters(request));
        }



        [HttpPost("Messages")]
        public IActionResult Messages([FromBody]TORTELIO.Storage.Server.Contracts.Emails.GetEmailMessageRequest request)
        {
            if (request == null)
            {
                return BadRequest("Request can not be null or empty");
            }

            request.User = CurrentUser;
            // A Size of 0, which is also what an omitted Size deserializes to, is replaced with
            // 30, matching the default page size of the GET listing.
            if (request.Size == 0)
            {
                request.Size = 30;

            }
            return Ok(_emailService.GetMessages(request));
        }


        /// <summary>
        /// The drafts service is resolved per request through FromServices rather than held in a
        /// field.
        /// </summary>
        [HttpPost("Send")]
        public IActionResult Send([FromBody]EmailMessage message, [FromServices] IEmailDraftsService outbox)
        {
            return Ok(outbox.Send(message, CurrentUser));
        }


        /// <summary>
        /// Whether the draft is being closed comes from the X-TORTELIO-IsCloseDraft request header,
        /// not the body.
        /// </summary>
        [HttpPost("SaveDraft")]
        public IActionResult SaveDraft([FromBody]EmailMessage message, [FromHeader(Name = "X-TORTELIO-IsCloseDraft")] bool isCloseDraft, [FromServices] IEmailDraftsService outbox)
        {
            return Ok(outbox.SaveDraft(message, CurrentUser, isCloseDraft));
        }


        [HttpGet("SaveToDisk")]
        public IActionResult SaveToDisk(long folderId, long messageId, string fileName, long? directoryId = null)
        {
            return Ok(_emailService.SaveToDisk(folderId, messageId, CurrentUser, fileName, directoryId));
        }



        /// <summary>
        /// The single Enabled flag applies to every label in LabelIds on every message in Ids
        /// within FolderId.
        /// </summary>
        [HttpPost("Label")]
        public IActionResult Label([FromBody]MassEmailOperation request)
        {
            return Ok(_emailService.UpdateLabels(request.LabelIds, request.Ids, request.FolderId, CurrentUser, request.Enabled));
        }

        [HttpGet("Label")]
        public IActionResult Label(long folderId, long messageId, long id, bool enable = true)
        {
            // Here id is the label id and messageId is the message. Both are wrapped in
            // one-element arrays for the shared mass-update method.
            return Ok(_emailService.UpdateLabels(new[] { id }, new[] { messageId }, folderId, CurrentUser, enable));
        }


        [HttpGet("MarkAsRead")]
        public IActionResult MarkAsRead(long folderId, bool wasRead = true, long? id = null)
        {
            // With no id, null is passed as the id list rather than an empty array, so the service
            // decides what an absent list means for the folder.
            return Ok(_emailService.MarkAsRead((id == null) ? null : new[] { id.Value }, folderId, CurrentUser, wasRead));
        }


        [HttpPost("MarkAsRead")]
        public IActionResult MarkAsRead([FromBody]MassEmailOperation request)
        {
            // Because WasRead is a plain bool, a body that omits it passes false.
            return Ok(_emailService.MarkAsRead(request.Ids, request.FolderId, CurrentUser, request.WasRead));
        }


        [HttpGet("MarkAsFavorite")]
        public IActionResult MarkAsFavorite(long folderId, long id, bool isFavorite = true)
        {
            return Ok(_emailService.MarkAsFavorite(new[] { id }, folderId, CurrentUser, isFavorite));
        }


        [HttpPost("MarkAsFavorite")]
        public IActionResult MarkAsFavorite([FromBody]MassEmailOperation request)
        {
            return Ok(_emailService.MarkAsFavorite(request.Ids, request.FolderId, CurrentUser, request.IsFavorite));
        }


        /// <summary>
        /// Handles PUT RenameFolder: the folder's new name is stored through the folder service.
        /// </summary>
        [HttpPut("RenameFolder")]
        public IActionResult MoveMessage(long id, string name)
        {
            return Ok(_emailFolderService.Rename(id, name, CurrentUser));
        }


        [HttpGet("MoveMessage")]
        public IActionResult MoveMessage(long fromId, long toId, long externalId)
        {
            // The message is identified by its external id within the source folder fromId.
            return Ok(_emailService.MoveMessage(fromId, toId, new System.Collections.Generic.List<long> { externalId }, CurrentUser));
        }


        [HttpPost("MoveMessage")]
        public IActionResult MoveMessage([FromBody] MassEmailOperation request)
        {
            bool result = false;
            // The body chooses the path. If FastAny reports external ids, they are moved with
            // MoveMessage; otherwise the internal Ids go to MoveMessageNew. Only one of the two id
            // lists is used per call.
            if (request.ExternalIds.FastAny())
            {
                result = _emailService.MoveMessage(request.FromId, request.ToId, request.ExternalIds, CurrentUser);
            }
            else
            {
                result = _emailService.MoveMessageNew(request.FromId, request.ToId, request.Ids, CurrentUser);
            }

            return Ok(result);
        }

        [HttpPost("RunFilter")]
        public IActionResult RunFilter([FromBody]EmailSettingsFilter request)
        {
            // The folder to filter is taken from the filter's own FolderId, so the same object
            // supplies both the conditions and the target.
            _emailService.MatchConditions(request.FolderId, request, CurrentUser);
            return Ok();
        }

        [HttpGet("MoveFolder")]
        public IActionResult MoveFolder(long fromId, long toId)
        {
            return Ok(_emailFolderService.MoveFolder(fromId, toId, CurrentUser));
        }

        [HttpGet("Create")]
        public IActionResult Create(string name, long? parentId)
        {
            EmailFolder result = _emailFolderService.Create(name, parentId, CurrentUser);
            return Ok(result);
        }

        [HttpGet("Attachments")]
        public IActionResult Attachments(long externalId, string fileName, long folderId = 0, long id = 0)
        {
            // An id of 0 means the caller did not supply the message's internal id.
            var currentUser = CurrentUser;
            if (id == 0)
            {
                // The internal id is looked up from folder and external id. For example,
                // folderId=5 and externalId=17 give GetMessageId(5, 17, userId).
                id = _emailService.GetMessageId(folderId, externalId, currentUser.Id);
            }

            // If the lookup also yields 0, the message is unknown and the response is 404 before
            // any attachment is read.
            if (id == 0)
            {
                return NotFound();
            }
            var attachment = _emailService.GetAttachments(id, folderId, currentUser, fileName);
            if (attachment == null)
            {
                return NotFound($"folderId:{folderId};{externalId}:externalId;fileName:{fileName}");
            }

            // EnableRangeProcessing lets clients request byte ranges, for example to resume
            // downloads. FileStreamResult disposes the stream once the response is written.
            var fStream = new FileStreamResult(attachment.Stream, attachment.MimeType)
            {
                FileDownloadName = attachment.FileName,
                EnableRangeProcessing = true,
            };

            return fStream;
        }


        [HttpGet("GetEvent")]
        public IActionResult LinkEvent(long folderId, long externalId, string fileName)
        {
            var currentUser = CurrentUser;
            // Unlike Attachments, the message here is always located by folder and external id.
            var id = _emailService.GetMessageId(folderId, externalId, currentUser.Id);
            if (id == 0)
            {
                // A missing message is reported by throwing ApiException with NotFound, whereas a
                // missing attachment below returns a 404 result directly.
                throw new ApiException(ApiStatusCode.NotFound, $"Message not found {folderId} {externalId}");
            }
            var attachment = _emailService.GetAttachments(id, folderId, currentUser, fileName);
            if (attachment == null)
            {
                return NotFound($"folderId:{folderId};{externalId}:externalId;fileName:{fileName}");
            }

            // The attachment stream is parsed as iCalendar data for the user, and its Event is
            // mapped to the API model returned to the client.
            var result = _davCalendarService.GetRequestFromIcs(attachment.Stream, currentUser);

            var evnt = result.Event.Map();

            return Ok(evnt);
        }


        [HttpGet("GetMessage")]
        public IActionResult GetMessage(long folderId = 0, long? externalId = null, long? id = null)
        {
            // A message can be addressed by internal id or by external id plus folder; all three
            // values are forwarded for the service to resolve.
            return Ok(_emailService.GetMessage(id, externalId, folderId, CurrentUser));
        }


        [HttpDelete("Delete")]
        public IActionResult Delete(long folderId, long externalId)
        {
            return Ok(_emailService.DeleteUids(new System.Collections.Generic.List<long> { externalId }, folderId, CurrentUser));
        }


        [HttpDelete("Clear")]
        public IActionResult Clear(long folderId)
        {
            // An empty list is passed instead of specific uids; how DeleteUids treats an empty
            // list for the folder is up to the service.
            return Ok(_emailService.DeleteUids(new System.Collections.Generic.List<long>(), folderId, CurrentUser));
        }


        [HttpPost("Delete")]
        public IActionResult Delete([FromBody]MassEmailOperation request)
        {
            // As in MoveMessage, external ids take precedence. Only without them are the internal
            // Ids deleted through Delete.
            if (request.ExternalIds.FastAny())
            {
                return Ok(_emailService.DeleteUids(request.ExternalIds, request.FolderId, CurrentUser));
            }

            return Ok(_emailService.Delete(request.Ids, request.FolderId, CurrentUser));
        }


        [HttpDelete("DeleteFolder")]
        public IActionResult DeleteFolder(long folderId)
        {
            return Ok(_emailService.DeleteFolder(folderId, CurrentUser));
        }


        [HttpDelete("DeleteUserEmail")]
        public IActionResult DeleteUserEmail(long emailId)
        {
            _emailService.DeleteUserEmail(emailId, CurrentUser);
            return Ok();
        }


        [HttpGet("Items")]
        public IActionResult Emails([FromQuery]long? userId = null)
        {
            var user = CurrentUser;
            if (userId != null)
            {
                // Asking for another user's mailboxes requires admin rights, otherwise the
                // response is 406. Passing one's own id is allowed.
                if (!CurrentUser.IsAdmin() && CurrentUser.Id != userId)
                {
                    return StatusCode(406);
                }

                user = _userService
                       .GetByIds(new System.Collections.Generic.List<long> { userId.Value })
                       .FirstOrDefault();

                if (user == null)
                {
                    return BadRequest("User not founded");
                }
            }

            var result = _emailService.GetUserEmails(user);
            // Stored passwords are cleared on each returned mailbox so they never leave the
            // server.
            result.ForEach(x =>
            {
                x.Password = null;
            });
            return Ok(result);
        }


        [HttpPost("SaveUserEmail")]
        public IActionResult SaveUserEmail([FromBody]UserEmail email)
        {
            // Id is forced to 0 and the address is lowercased, so the body cannot target an
            // existing record by id, and addresses that differ only in case are stored alike.
            email.Id = 0;
            email.Email = email.Email?.ToLower();
            email = _emailService.Save(email, CurrentUser);
            // The saved result is scrubbed: the password and the server's Json are removed before
            // returning.
            email.Password = null;
            if (email.EmailServer != null)
            {
                email.EmailServer.Json = null;
            }

            return Ok(email);
        }

        [HttpPut("LinkUserToEmail")]
        public IActionResult LinkUserToEmail(string password)
        {
            _emailService.Link(password, CurrentUser);
            return Ok();
        }

        /// <summary>
        /// Shares the SaveUserEmail route with the JSON action; Consumes makes form-encoded or
        /// multipart requests bind here instead.
        /// </summary>
        [HttpPost("SaveUserEmail")]
        [Consumes("application/x-www-form-urlencoded", "multipart/form-data")]
        public IActionResult SaveUserEmail(string email, string password, long? userId = null)
        {
            if (string.IsNullOrEmpty(email))
            {
                return BadRequest(nameof(email));
            }

            if (password == null)
            {
                return BadRequest(nameof(password));
            }

            // The password must be at least 8 characters. For example, "abc12345" (8) passes and
            // "abc1234" (7) gets a 400.
            if (password.Length < 8)
            {
                return BadRequest("password less than 8 chars");
            }

            // An absent userId is stored as 0 on the new model.
            var emailModel = new UserEmail
            {
                Email = email.ToLower(),
                Password = password,
                UserId = userId ?? 0
            };

            var result = _emailService.Save(emailModel, CurrentUser);
            result.Password = null;
            if (result.EmailServer != null)
            {
                result.EmailServer.Json = null;
            }
            return Ok(result);
        }

        /// <summary>
        /// Checks the email by server.
        /// </summary>
        /// <returns>The email by server.</returns>
        /// <param name="email">Email.</param>
        /// <param name="customerId">Customer identifier.</param>
        [AllowAnonymous]
        [HttpGet("CheckEmailByServer")]
        public IActionResult CheckEmailByServer([FromQuery]string email, int customerId)
        {
            // The address is lowercased before the check, and the resulting status is wrapped in
            // ApiTextValue for the response.
            var result = _emailService.CheckEmailByServer(email.ToLower(), customerId);
            return Ok(new ApiTextValue<EmailExistsStatus>(result));
        }

        [HttpPost("SaveEmail")]
        public IActionResult SaveEmail([FromBody]UserEmail email)
        {
            email.Id = 0;
            email.Email = email.Email?.ToLower();
            // Same flow as the JSON SaveUserEmail, except that false is passed as Save's third
            // argument.
            email = _emailService.Save(email, CurrentUser, false);
            email.Password = null;
            if (email.EmailServer != null)
            {
                email.EmailServer.Json = null;
            }

            return Ok(email);
        }


        [HttpPost("CheckExistsEmail")]
        public IActionResult CheckExistsEmail([FromBody]UserEmail email)
        {
            email.Id = 0;
            email.Email = email.Email?.ToLower();
            email = _emailService.CheckExistsEmail(email, CurrentUser);
            email.Password = null;
            if (email.EmailServer != null)
            {
                // The server is replaced by a new object carrying only Id and Name, so no other
                // server fields reach the client.
                email.EmailServer = new EmailServer
                {
                    Id = email.EmailServer.Id,
                    Name = email.EmailServer.Name
                };
            }
            return Ok(email);
        }


        [HttpPost("SaveExistsUserEmail")]
        public IActionResult SaveExistsUserEmail([FromBody]UserEmail email)
        {
            email.Id = 0;
            email.Email = email.Email?.ToLower();
            email = _emailService.SaveExists(email, CurrentUser);
            // Only the password is cleared here; EmailServer is returned as the service produced
            // it.
            email.Password = null;
            return Ok(email);
        }


        [HttpPost("Settings")]
        public IActionResult SaveSettings([FromBody]EmailSettingsItem item)
        {
            // A missing body gets a 400 before the service is called.
            if(item == null)
                return BadRequest("Value can not be null");
            
            return Ok(_emailService.SaveSettings(CurrentUser, item));
        }

        [HttpGet("Settings")]
        public IActionResult SaveSettings()
        {
            // Reading settings goes through the folder service, while saving them goes through the
            // email service.
            return Ok(_emailFolderService.GetSettings(CurrentUser));
        }

        [HttpPost("ChangePassword")]
        public IActionResult ChangePassword([FromBody] ChangeEmailPasswordRequest request)
        {
            // Responds with an empty 200; the service handles the password change for the current
            // user.
            _emailService.ChangeEmailPassword(request, CurrentUser);
            return Ok();
        }
    }

    /// <summary>
    /// A shared request body for the mass actions. Each action reads only the fields it needs, and
    /// unset bools arrive as false and unset longs as 0. Ids holds internal message ids and
    /// ExternalIds holds external ones, and MoveMessage and Delete pick ExternalIds when present.
    /// </summary>
    public sealed class MassEmailOperation
    {
        public long FolderId { get; set; }
        public long[] Ids { get; set; }
        public long[] LabelIds { get; set; }
        public bool WasRead { get; set; }
        public bool Enabled { get; set; }
        public bool IsFavorite { get; set; }
        public long FromId { get; set; }
        public long ToId { get; set; }
        public System.Collections.Generic.List<long> ExternalIds { get; set; }
    }
}
