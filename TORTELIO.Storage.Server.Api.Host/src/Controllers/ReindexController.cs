/*
 * Lets administrators trigger a rebuild of the email or contact index by publishing a message with
 * DropOld set on the RabbitMQ bus. The request returns true as soon as the message is published,
 * without waiting for reindexing to finish.
 */
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Contracts.Contacts;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public sealed class ReindexController: BaseController
    {
        private readonly ISingleRmqBus _singleRmqBus;
        public ReindexController(ISingleRmqBus singleRmqBus)
        {
            this._singleRmqBus = singleRmqBus;
        }

        [HttpGet]
        [Route("Email")]
        public IActionResult ReindexEmail()
        {
            // Non-admin callers get status 406 here rather than 403.
            if (!CurrentUser.IsAdmin()) return StatusCode(406);
            _singleRmqBus.Publish(new ReindexEmailMessage() {DropOld = true});
            return Ok(true);            
        }
        
        [HttpGet]
        [Route("Contact")]
        public IActionResult ReindexContact()
        {
            if (!CurrentUser.IsAdmin()) return StatusCode(406);
            _singleRmqBus.Publish(new ReindexContactMessage() {DropOld = true});
            return Ok(true);
        }


    }
}
