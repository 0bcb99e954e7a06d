/*
 * Answers every GET at api/Health with an empty 200 OK, without checking any other service, so it
 * only shows that the host is serving requests.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Payments
{
    [ApiController]
    [Route ("api/[controller]")]
    public class HealthController : ControllerBase
    {
        private readonly ILogger<HealthController> _logger;

        public HealthController(ILogger<HealthController> logger)
        {
            _logger = logger;
        }

        [HttpGet]
        public IActionResult Check()
        {
            return Ok();
        }
    }
}
