/*
 * Lets the signed-in user read, delete and save their email labels, passing CurrentUser.Id to
 * every repository call. Save sets OwnerId on each incoming label before storing, then returns the
 * same list.
 */
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using Microsoft.AspNetCore.Authorization;
using System.Collections.Generic;
using TORTELIO.Storage.Server.Dal.Emails;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Emails
{
    [Authorize]
    [Route ("api/v1/[controller]")]
    public class EmailLabelsController: Common.BaseController
    {
        #region Dependency

        private readonly IEmailLabelRepository _emailLabelRepository;

        public EmailLabelsController(IEmailLabelRepository emailLabelRepository)
        {
            _emailLabelRepository = emailLabelRepository;
        }

        #endregion

        [HttpGet]
        [Route("")]
        public IActionResult Get()
        {
            return Ok(_emailLabelRepository.Get(CurrentUser.Id));
        }

        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long id)
        {
            // The caller's Id goes to the repository along with the label id.
            _emailLabelRepository.Delete(id, CurrentUser.Id);
            return Ok();
        }

        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] List<Contracts.Entities.Email.EmailLabel> items)
        {
            foreach(var item in items)
            {
                // This overwrites any OwnerId sent in the body, so stored labels always carry the
                // caller's Id.
                item.OwnerId = CurrentUser.Id;
            }

            _emailLabelRepository.Save(items);

            return Ok(items);
        }
    }
}
