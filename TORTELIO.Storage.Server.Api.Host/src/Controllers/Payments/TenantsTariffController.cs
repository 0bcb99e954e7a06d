/*
 * Returns every tenant quota record for a customer at api/TenantsTariff/getByUserId. The target id
 * is either supplied and checked against the caller's available customers, or taken from the
 * caller's own customer id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Services.Customers;


namespace TORTELIO.Storage.Server.Api.Host.Controllers.Payments
{
    [ApiController]
    [Route ("api/[controller]")]
    public class TenantsTariffController : BaseController
    {
        private readonly ILogger<TenantsTariffController> _logger;
        private readonly ITenantQuotaRepository _service;
        private readonly ICustomersService _customersService;

        public TenantsTariffController(ILogger<TenantsTariffController> logger, ITenantQuotaRepository service, ICustomersService customersService)
        {
            _logger = logger;
            _service = service;
            _customersService = customersService;
        }

        [Authorize]
        [HttpGet ("getByUserId")]
        public IActionResult Get(int? userId = null)
        {
            // An id outside the caller's available customers throws Unauthorized. No catch exists
            // in this action, so the ApiException leaves it uncaught.
            if (userId != null)
            {
                var customers = _customersService.GetAvailableCustomers(CurrentUser);
                if (!customers.Contains(userId.Value))
                {
                    throw new ApiException(ApiStatusCode.Unauthorized);
                }
            }
            else
            {
                userId = CurrentUser.CustomerId;
            }
            // The whole list is returned, where TariffController keeps only the last entry. Only a
            // null result gives 404; an empty list is returned as a 200.
            var tariffs = _service.GetTariffByTenantId(userId.Value);
            if (tariffs == null)
                return NotFound();

            return Ok(tariffs);
        }
    }
}
