/*
 * Returns service health information for a customer to authenticated callers, passing the caller
 * and the customerId from the query to ICheckHealthService and wrapping the result in an object
 * with a single Healths property.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Services.ServicesHealth;

namespace TORTELIO.Storage.Server.Api.Host.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ServicesHealthController: BaseController
    {
        private readonly ICheckHealthService _checkHealthService;
        
        public ServicesHealthController(ICheckHealthService checkHealthService)
        {
            _checkHealthService = checkHealthService;
        }
        
        [HttpGet]
        [Route("")]
        public IActionResult GetList([FromQuery] int customerId)
        {
            var healths = _checkHealthService.GetHealths(CurrentUser, customerId);
            return Ok(new { Healths = healths });
        }
    }
}
