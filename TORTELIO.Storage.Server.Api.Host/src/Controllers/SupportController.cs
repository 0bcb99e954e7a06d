/*
 * Serves the support endpoints. Anyone may post feedback, which is mapped into a feedback record,
 * saved through the repository and returned. Reading feedback needs a current user, and only
 * administrators receive the stored list. Uploads take either a form-bound file, which goes to the
 * document service, or a multipart body read from the raw request and saved as a new file entity.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Api.Host.Extensions;
using TORTELIO.Storage.Server.Api.Host.Models;
using TORTELIO.Storage.Server.Api.Host.Services;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Dal.Settings;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Route("api/v1/[controller]")]
    public class SupportController: BaseController
    {
        private readonly IFeedbackRepository _feedbackRepository;

        private readonly ILocalDocumentService _localDocumentService;

        public SupportController(IFeedbackRepository feedbackRepository, ILocalDocumentService localDocumentService)
        {
            _feedbackRepository = feedbackRepository;
            _localDocumentService = localDocumentService;
        }

        /// <summary>
        /// Sends feedback
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("Feedback") ]
        public IActionResult Feedback([FromBody] FeedbackRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }

            // Login wins over Email, and if both are null the contact stays null but the record is
            // still saved.
            var contact = request.Login ?? request.Email;

            // UserId stays null for anonymous callers, and the Ip sent in the body is used when
            // present, with Request.GetIp only as the fallback.
            var entity = _feedbackRepository.Save(new Dal.Settings.Feedback
            {
                Contact = contact,
                ContactName = request.Login,
                Message = request.Text,
                Title = request.Subject,
                UserId = CurrentUser?.Id,
                Version = request.Version,
                Ip = request.Ip ?? Request.GetIp(),
                OsVersion = request.OsVersion,
                License = request.License,
                FileIds = request.FileIds,
                Type = request.Type,
                From = request.From
            });

            return Ok(entity);
        }

        /// <summary>
        /// Returns feedback messages to administrators
        /// </summary>
        [HttpGet]
        [Route("Feedback")]
        public IActionResult Feedback()
        {
            //usernot loged in
            if (CurrentUser == null)
            {
                // A request with no current user gets 400.
                return BadRequest();
            }

            if (!CurrentUser.IsAdmin())
            {
                // Non-administrators get 200 with no body rather than an error.
                return Ok();
            }


            return Ok(_feedbackRepository.Get(new Dal.Settings.FeedbackRequest()));
        }

        /// <summary>
        /// The form value limit and the multipart body limit use the same byte count as the request
        /// size limit.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("Upload")]
        [RequestFormLimits(ValueLengthLimit = 3097152, MultipartBodyLengthLimit = 3097152)]
        // 3 mb
        [DisableRequestSizeLimit]
        [RequestSizeLimit(3097152)]
        public IActionResult Upload([FromForm] FileUploadRequest request)
        {
            if (request == null)
            {
                return BadRequest();
            }
            var file = request.File;
            // A form without an access modifier defaults to ForRegistered.
            var accessModifier = request.FileAccessModifier ?? FileAccessModifier.ForRegistered;
            // Anonymous uploads get a placeholder user whose Id of -1 becomes the file's owner.
            var user = CurrentUser ?? new User {Id = -1};
            if (file == null)
            {
                // When binding gave no file, the body is parsed again as multipart with ModelState
                // passed in, and a null result or missing File yields 400.
                var uploadResult = Request.Multipart(ModelState);

                var fileModel = uploadResult?.File;

                if (fileModel == null)
                {
                    return BadRequest("File can not be null");
                }

                // Size comes from the parsed stream's length, and the entity and stream are saved
                // together.
                var fileEntity = new FileEntity
                {
                    Name = fileModel.Name,
                    MimeType = fileModel.MimeType,
                    OwnerId = user.Id,
                    Size = uploadResult.Stream.Length,
                    Description = fileModel.Description,
                    AccessModifier = (int) accessModifier
                };

                FileEntityExt fl = _localDocumentService.SaveFileEntityExt(uploadResult.Stream, fileEntity);

                return Ok(fl);
            }
            else
            {

                // A bound file goes straight to SaveFile with the modifier and owner, and both
                // branches return the saved FileEntityExt.
                FileEntityExt fl = _localDocumentService.SaveFile(file, accessModifier, user);

                return Ok(fl);
            }

           
        }
    }
}
