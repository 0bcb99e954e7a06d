/*
 * Looks up the payment tariff whose id equals the order's Type and, when one exists, publishes a
 * CloudLicenseMessage on the bus carrying that tariff id and the whole order. When no tariff
 * matches, nothing is published and the miss is only logged, so the caller sees no error either
 * way.
 */
using System;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Messages;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;

namespace Payments.Services
{
    public sealed class EmailSenderService : IEmailSenderService
    {
        private readonly IBusManager _busManager;
        private readonly IPaymentTariffRepository _paymentTariffRepository;
        private readonly ILogger _logger;

        public EmailSenderService(
            IBusManager busManager,
            IPaymentTariffRepository paymentTariffRepository,
            ILoggerFactory loggerFactory)
        {
            _busManager = busManager;
            _paymentTariffRepository = paymentTariffRepository;
            _logger = loggerFactory.CreateLogger<EmailSenderService>();
        }

        public void SendNotificationPayment(User user, PaymentOrder paymentOrder)
        {
            ArgumentNullException.ThrowIfNull(paymentOrder);
            var tariff = _paymentTariffRepository.GetById(paymentOrder.Type);
            if (tariff != null)
            {
                _busManager.Publish(new CloudLicenseMessage
                {
                    TariffId = tariff.Id,
                    PaymentOrder = paymentOrder
                });
                // The IsEnabled check skips building the logging argument array when Information
                // logging is off.
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Send CloudLicenseMessage OrderId:{PaymentOrderId}", paymentOrder.Id);
            }
            else
            {
                // A missing tariff is reported at Information level rather than thrown, so a
                // payment with an unknown type produces no message.
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Tariff not found {PaymentOrderType};id:{PaymentOrderId}", paymentOrder.Type, paymentOrder.Id);
            }
        }
    }
}
