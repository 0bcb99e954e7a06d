/*
 * Reports tariffs: Get lists every payment tariff, and GetUserTariff describes a customer's
 * current tariff together with user and disk usage. GetUserTariff first resolves the customer id,
 * either checked against the caller's available customers or defaulted to the caller's own. It
 * then takes the latest tenant quota, and when there is none it creates a one-month trial quota
 * from the MonthlyTrial tariff. Otherwise it combines the quota, the tariff the quota references,
 * the customer's user count and its memory metrics into a UserTariff. Both actions catch every
 * exception, log it, and return 400 with the exception as the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Contracts.Helpers;


namespace TORTELIO.Storage.Server.Api.Host.Controllers.Payments
{
    [ApiController]
    [Route ("api/[controller]")]
    public class TariffController : BaseController
    {
        private readonly ILogger<TenantController> _logger;
        private readonly IPaymentTariffRepository _paymentTariffRepository;
        private readonly IUserRepository _userRepository;
        private readonly IUserQuotasRepository _userQuotasRepository;
        private readonly ICustomersService _customersService;
        private readonly ITenantQuotaRepository _tenantQuotaRepository;

        public TariffController(ILogger<TenantController> logger, IPaymentTariffRepository paymentTariffRepository, IUserRepository userRepository, IUserQuotasRepository userQuotasRepository, ICustomersService customersService, ITenantQuotaRepository tenantQuotaRepository)
        {
            _logger = logger;
            _paymentTariffRepository = paymentTariffRepository;
            _userRepository = userRepository;
            _userQuotasRepository = userQuotasRepository;
            _customersService = customersService;
            _tenantQuotaRepository = tenantQuotaRepository;
        }

        [Authorize]
        [HttpGet ("")]
        public IActionResult Get()
        {
            try
            {
                var tariffs = _paymentTariffRepository.GetAll();
                // A null from the repository becomes an empty 200 rather than a 404.
                return tariffs != null
                    ? Ok(tariffs)
                    : (IActionResult)Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return BadRequest(ex);
            }
        }

        [Authorize]
        [HttpGet ("getUserTariff")]
        public IActionResult GetUserTariff(int? userId = null)
        {
            try
            {
                // An explicit userId must be among the caller's available customers. The
                // Unauthorized thrown here is caught by the outer catch and returned as a 400,
                // like any other error.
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

                PaymentTariff tariff = null;
                // The last entry, in whatever order the repository returns, is treated as the
                // current quota.
                var quota = _tenantQuotaRepository.GetTariffByTenantId(userId.Value).LastOrDefault();
                if (quota == null)
                {
                    // If there is no quota and no MonthlyTrial tariff, quota stays null. The
                    // metrics and user count are still read, and the method ends with a plain 400.
                    tariff = _paymentTariffRepository.GetAll().FirstOrDefault(x => x.Type == PaymentTariffType.MonthlyTrial);
                    if (tariff != null)
                    {
                        var customer = _customersService.Get(userId.Value);
                        // The trial is sized for one active user, so MaxTotalSize equals the
                        // tariff's DiskSpace; for example, 1 × 10240 gives 10240. MaxFileSize is
                        // fixed at 100. Stamp is set one month ahead and later decides whether the
                        // status is Active.
                        int activeUsers = 1;
                        quota = new TenantQuota
                        {
                            Name = customer.Alias,
                            ActiveUsers = activeUsers,
                            MaxFileSize = 100,
                            MaxTotalSize = activeUsers * tariff.DiskSpace,
                            Visible = TenantQuotaState.Visible,
                            TenantId = customer.Id,
                            Price = (double)tariff.Price,
                            TotalPrice = 0,
                            TariffId = tariff.Id,
                            Stamp = DateTime.UtcNow.AddMonths(1),
                            Quantity = tariff.Period,
                            Comment = "Registration",
                            CreateOn = DateTime.UtcNow
                        };

                        // After saving the trial quota this call returns 200 with an empty body.
                        // The next call finds the saved quota and returns the full description.
                        quota = _tenantQuotaRepository.Save(quota);

                        return Ok(null);
                    }
                }

                CustomerQuotaMetrics metrics = _userQuotasRepository.GetMetricsByCustomer(userId.Value);

                var currentUsers = _userRepository.Count(new UserListConditions
                {
                    CustomerIds = new List<int> { userId.Value },
                });


                if (quota != null)
                {
                    tariff = _paymentTariffRepository.GetById(quota.TariffId);

                    // Missing metrics count as zero used.
                    long usedMetrics = metrics?.UsedMemory ?? 0;
                    if (usedMetrics > 0)
                    {
                        // Shifting right by 20 divides by 1,048,576 and drops the remainder. For
                        // example, 5,242,880 becomes 5 and 1,048,575 becomes 0.
                        usedMetrics = usedMetrics >> 20;
                    }

                    // Status is Active while Stamp is later than the current UTC time, otherwise
                    // Expired. The name falls back to a fixed default when the referenced tariff
                    // is not found.
                    var result = new UserTariff
                    {
                        Date = quota?.Stamp ?? DateTime.UtcNow,
                        UserCounter = new UserTariffCounter
                        {
                            CurrentAmount = currentUsers,
                            PossibleAmount = quota?.ActiveUsers ?? 0
                        },
                        Id = quota.TariffId,
                        Name = tariff?.Name ?? "Облачный офис",
                        Status = quota.Stamp > DateTime.UtcNow
                            ? UserTariffStatus.Active
                            : UserTariffStatus.Expired,
                        DiskCounter = new UserTariffCounter
                        {
                            PossibleAmount = quota?.MaxTotalSize ?? 0,
                            CurrentAmount = usedMetrics
                        },
                        Tariff = tariff,
                    };
                    return Ok(result);
                }

                return BadRequest();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return BadRequest(ex);
            }
        }
    }

    /// <summary>
    /// Response shape for GetUserTariff. Id is the quota's tariff id, Date is the quota's Stamp,
    /// and each counter pairs current use with the allowed limit.
    /// </summary>
    public sealed class UserTariff
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public DateTime Date { get; set; }

        public UserTariffStatus Status { get; set; }

        public UserTariffCounter UserCounter { get; set; }

        public UserTariffCounter DiskCounter { get; set; }

        public PaymentTariff Tariff { get; set; }
    }

    /// <summary>
    /// CurrentAmount holds the usage and PossibleAmount the limit. Both are doubles, so user counts
    /// and disk figures share one type.
    /// </summary>
    public sealed class UserTariffCounter
    {
        public double CurrentAmount { get; set; }

        public double PossibleAmount { get; set; }
    }
}
