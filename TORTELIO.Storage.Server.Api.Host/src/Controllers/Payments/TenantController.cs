/*
 * Looks up a customer record either by a user's e-mail or by a profile URL; neither action carries
 * an authorization attribute. getByEmail finds the user, then the customer linked to that user's
 * id. getByProfile extracts an alias from the URL with ProfileHelpers, then finds the customer by
 * that alias. Every step that finds nothing returns 404, and an ArgumentException from any step
 * becomes a 400 carrying the exception.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TORTELIO.Payments.Contracts.Helpers;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Api.Host.Common;
namespace TORTELIO.Storage.Server.Api.Host.Controllers.Payments
{
    [ApiController]
    [Route ("api/[controller]")]
    public class TenantController : BaseController
    {
        private readonly ILogger<TenantController> _logger;
        private readonly ITenantRepository _tenantRepository;
        private readonly IUserRepository _userRepository;
        private readonly ICustomerRepository _customerRepository;

        public TenantController(ILogger<TenantController> logger, ITenantRepository tenantRepository,
            IUserRepository userRepository, ICustomerRepository customerRepository)
        {
            _logger = logger;
            _tenantRepository = tenantRepository;
            _userRepository = userRepository;
            _customerRepository = customerRepository;
        }

        [HttpGet ("getByEmail")]
        public async Task<IActionResult> Get(string email)
        {
            try
            {
                // The method is async but awaits nothing, so it runs synchronously and returns a
                // completed task.
                var user = _userRepository.GetByEmail(email);
                if (user == null)
                {
                    // The 404 body echoes the e-mail back, or is an empty string when email is
                    // null.
                    return NotFound(email + "");
                }

                var customer = _customerRepository.GetByUserId(user.Id);
                if (customer == null)
                {
                    return NotFound();
                }

                return Ok(customer);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex);
            }
        }

        [HttpGet ("getByProfile")]
        public IActionResult GetByProfile(string profileUrl)
        {
            try
            {
                // Empty input is rejected before parsing. A URL from which no alias can be taken
                // also returns 400, with the URL in the message.
                if (string.IsNullOrEmpty(profileUrl))
                    return BadRequest("profileUrl can not be empty");

                var alias = ProfileHelpers.GetAlias(profileUrl);
                if (string.IsNullOrEmpty(alias))
                    return BadRequest("Alias not found " + profileUrl);

                var customer = _customerRepository.GetByAlias(alias);
                if (customer == null)
                {
                    return NotFound();
                }

                return Ok(customer);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex);
            }
        }
    }
}
