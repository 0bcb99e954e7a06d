/*
 * HTTP endpoints for payments. They create, calculate and process payments, publish offline
 * support requests to a RabbitMQ bus, look up payments, refresh a payment's state by order id, and
 * read payment history and payment details per customer. For a signed-in caller, the payment
 * request endpoints overwrite the request's UserId with that user's CustomerId before passing it
 * to the payment service. Only History, setPaymentDetails and getPaymentDetails carry [Authorize].
 * Each of these checks the requested user id against the customers available to the caller and
 * throws Unauthorized on a mismatch.
 */
using System.Threading.Tasks;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Storage.Server.Api.Host.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Services.Customers;
using Microsoft.Extensions.Logging;

namespace TORTELIO.Storage.Server.Api.Host.Controllers.Payments
{
    [ApiController]
    [Route ("api/[controller]")]
    public class PaymentController : BaseController
    {
        private readonly ILogger<PaymentController> _logger;
        private readonly IPaymentService _paymentService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ICustomersService _customersService;

        public PaymentController(ILogger<PaymentController> logger, IPaymentService paymentService,
            ISingleRmqBus singleRmqBus, ICustomersService customersService)
        {
            _logger = logger;
            _paymentService = paymentService;
            _singleRmqBus = singleRmqBus;
            _customersService = customersService;
        }

        [HttpPost ("create")]
        public async Task<IActionResult> Create(PaymentRequest payment)
        {
            // A client-supplied UserId is kept only when no user is signed in.
            SetCustomerId(payment);
            return Ok(await _paymentService.CreatePayment(payment));
        }

        private void SetCustomerId(PaymentRequest payment)
        {
            if (CurrentUser != null)
                payment.UserId = CurrentUser.CustomerId;
        }

        [HttpPost ("createCashless")]
        public IActionResult CreateCashless(CashlessPaymentRequest payment)
        {
            // A CashlessPaymentRequest is accepted by SetCustomerId, so it gets the same UserId
            // overwrite.
            SetCustomerId(payment);
            return Ok(_paymentService.CreatePayment(payment));
        }

        [HttpPost ("calc")]
        public IActionResult Calc(PaymentRequest payment)
        {
            SetCustomerId(payment);
            return Ok(_paymentService.CalcPayment(payment));
        }

        [HttpPost ("hand")]
        public IActionResult Hand(PaymentRequest payment)
        {
            SetCustomerId(payment);
            return Ok(_paymentService.HandPayment(payment));
        }

        [HttpPost ("request")]
        public IActionResult SupportRequest(SupportRequest payment)
        {
            // A missing body returns 400, and nothing is published.
            if (payment is null) return BadRequest("request can not be empty");

            // The request is wrapped in an OfflineRequestMessage and published. The same request
            // object is echoed back in the response.
            _singleRmqBus.Publish(new OfflineRequestMessage { Request = payment });
            return Ok(payment);
        }

        [HttpGet ("")]
        public IActionResult Get(string externalId = null, long? id = null)
        {
            // The external id wins when both are given. For example, externalId "a1" with id 5
            // looks up "a1". With neither given, the method returns 404.
            if (!string.IsNullOrEmpty(externalId))
            {
                return Ok(_paymentService.GetPaymentById(externalId));
            }
            if (id.HasValue)
            {
                return Ok(_paymentService.GetPaymentById(id.Value));
            }

            return NotFound();
        }


        [HttpGet ("UpdateState")]
        public IActionResult UpdateState(string orderId)
        {
            // An unknown order id returns 404 with the id in the message.
            var payment = _paymentService.GetPaymentByOrderId(orderId);
            if (payment == null)
                return NotFound("Not found order by id " + orderId + ";");

            // Logs the status as it was before the refresh, in the form "orderId;status".
            _logger.LogInformation($"{orderId};{payment.Status}");

            _paymentService.RefreshPayment(payment);

            return Ok();
        }

        [Authorize]
        [HttpGet ("History")]
        public IActionResult GetHistory(int userId, PaymentStatus? status = null)
        {
            // The check is skipped when CurrentUser is null. Otherwise, a userId such as 7 that is
            // missing from the caller's available customers throws Unauthorized.
            if (CurrentUser != null && !_customersService.GetAvailableCustomers(CurrentUser).Contains(userId))
                throw new ApiException(ApiStatusCode.Unauthorized);
            return Ok(_paymentService.GetPaymentHistory(userId, status));
        }

        [Authorize]
        [HttpPost("setPaymentDetails")]
        public IActionResult SetPaymentDetails(TORTELIO.Payments.Contracts.Entities.PaymentDetails payment)
        {
            // A null payment skips the ownership check and is passed on to the service as null.
            if (CurrentUser != null && payment != null && !_customersService.GetAvailableCustomers(CurrentUser).Contains(payment.UserId))
                throw new ApiException(ApiStatusCode.Unauthorized);
            return Ok(_paymentService.SetPaymentDetails(payment));
        }

        [Authorize]
        [HttpGet("getPaymentDetails")]
        public IActionResult GetPaymentDetails(int userId)
        {
            // Same rule as History: the caller must have userId among its available customers
            // whenever CurrentUser is set.
            if (CurrentUser != null && !_customersService.GetAvailableCustomers(CurrentUser).Contains(userId))
                throw new ApiException(ApiStatusCode.Unauthorized);
            return Ok(_paymentService.GetPaymentDetails(userId));
        }
    }
}
