using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Services;
using TORTELIO.Storage.Server.Api.Host.Common;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Dialogs
{
    /// <summary>
    /// A chat webhook's address (/api/v1/dialogs/hooks/{token}), as WebhookService hands it out: a
    /// bot posts {"Text"} there with no sign-in, the token being the credential, and gets the
    /// message posted into the chat; the service's refusals (404 for an unknown token) pass through
    /// ErrorHandlingMiddleware.
    /// </summary>
    [AllowAnonymous]
    [Route("api/v1/dialogs/hooks")]
    public class DialogsWebhookController : BaseController
    {
        private readonly IWebhookService _webhooks;

        public DialogsWebhookController(IWebhookService webhooks)
        {
            _webhooks = webhooks ?? throw new ArgumentNullException(nameof(webhooks));
        }

        [HttpPost]
        [Route("{token}")]
        public async Task<IActionResult> Post(string token, [FromBody] WebhookMessageRequest request, CancellationToken cancellationToken)
        {
            return Ok(await _webhooks.PostAsync(token, request, cancellationToken).ConfigureAwait(false));
        }
    }
}
