/*
 * Issues a one-day link for an email attachment that the current user can reach, and returns what
 * an editor needs to open it. GetRights checks access, builds a LinkItem and has the link service
 * create the link. It then hands off to MapEdit, which looks the attachment up again and builds a
 * LinkEditDocumentInfo from the link and its result. When that result carries no JWT, MapEdit gets
 * a token and payload from the JWT manager. The response combines user details, the document info,
 * the raw link result and the attachment's file fields.
 */
using LinkEditDocumentInfo = TORTELIO.Storage.Server.Contracts.Entities.LinkEditDocumentInfo;
using LinkItem = TORTELIO.Storage.Server.Contracts.Entities.LinkItem;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using LinkDataModel = TORTELIO.Storage.Server.Contracts.Entities.LinkDataModel;
using TORTELIO.Storage.Server.Contracts.Models;
using System;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Services.Documents;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{

    [Authorize]
    [Route ("api/v1/[controller]")]
    public class EmailAttachmentController : BaseController
    {
        private readonly IEmailService _emailService;
        private readonly ILinkService _linkService;
        private readonly IJwtManager _jwtManager;

        public EmailAttachmentController(IEmailService emailService, ILinkService linkService, IJwtManager jwtManager)
        {
            _emailService = emailService;
            _linkService = linkService;
            _jwtManager = jwtManager;
        }

        [HttpGet]
        [Route ("GetRights")]
        public IActionResult GetRights(long id)
        {
            var currentUser = CurrentUser;
            // A null result means the user cannot reach this attachment, reported as Unauthorized
            // rather than not found.
            var email = _emailService.GetMessageAttachment(id, currentUser);
            if (email == null)
            {
                throw new ApiException(ApiStatusCode.Unauthorized, $"User does not have access right to entity {id}");
            }

            // The expiry is one day from now in UTC, matching the OneDay lifetime. AccessType None
            // is copied unchanged into the returned document info.
            var linkItem = new LinkItem
            {
                EntityId = id,
                LifeTime = LinkLifeTimeType.OneDay,
                AccessType = AccessType.None,
                EntityType = EntityTypes.EmailAttachment,
                ExpirationDate = DateTime.UtcNow.AddDays(1)
            };

            // The result's Jwt and Payload are used as they are unless the Jwt is blank (see
            // MapEdit).
            var mapped = _linkService.CreateLink(linkItem, currentUser);

            return MapEdit(id, linkItem, currentUser, mapped);
        }

        private IActionResult MapEdit(long id, LinkItem linkItem, User currentUser, LinkDataModel mapped)
        {

            // The attachment is looked up again here, and a null result raises the same
            // Unauthorized error as in GetRights.
            var documentView = _emailService.GetMessageAttachment(id, currentUser);
            if (documentView == null)
                throw new ApiException(ApiStatusCode.Unauthorized, $"User does not have access right to entity {id}");

            var fileName = documentView.FileName;

            var document = new LinkEditDocumentInfo
            {
                AccessType = linkItem.AccessType,
                EntityType = linkItem.EntityType,
                Uid = linkItem.VersionUid,
                Jwt = mapped.Jwt,
                Payload = mapped.Payload,
                IsValidLicense = true
            };

            // A null, empty or whitespace Jwt from the link service is replaced by a token and
            // payload built from the attachment's file name, MIME type, the link and the user.
            if (string.IsNullOrWhiteSpace(mapped.Jwt))
            {
                var (token, valueTuple) =
                    _jwtManager.GetPayload(documentView.FileName, documentView.MimeType, linkItem, currentUser, mapped);
                document.Jwt = token;
                document.Payload = valueTuple;
            }

            var login = currentUser?.Contact.FirstName;

            // The if/else decides the value, so the response's firstname field holds the login, or
            // "Anonymous" when no user is signed in.
            if (currentUser == null)
                login = "Anonymous";
            else
                login = currentUser.Login;

            // Without a current user, every user field except firstname comes out null.
            return Ok(new
            {
                user =
                new
                {
                    id = currentUser?.Id,
                    firstname = login,
                    lastname = currentUser?.Contact.Surname,
                    email = currentUser?.Email,
                    description = currentUser?.Name,
                },
                document, mapped,
                documentView = new
                {
                    id = documentView.Id,
                    fileName = documentView.FileName,
                    ownerId = documentView.OwnerId,
                    fileId = documentView.FileId,
                    mimeType = documentView.MimeType,
                    size = documentView.Size,
                }
            });
        }
    }
}
