/*
 * Turns a paid order into a bus message. It looks up the tariff whose id equals the order's Type
 * value, then publishes a CloudLicenseMessage that carries the tariff id and the order itself. If
 * no tariff is found, the method only logs it at information level and publishes nothing.
 */
using System;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;

namespace TORTELIO.Payments.Services
{
	public sealed class EmailSenderService : IEmailSenderService
	{
		private readonly IBusManager _busManager;
		private readonly IPaymentTariffRepository _paymentTariffRepository;
		private readonly ILogger _logger;

		public EmailSenderService(IBusManager busManager, IPaymentTariffRepository paymentTariffRepository, ILoggerFactory loggerFactory)
		{
			_busManager = busManager;
			_paymentTariffRepository = paymentTariffRepository;
			_logger = loggerFactory.CreateLogger<EmailSenderService>();
		}

		public void SendNotificationPayment(User user, PaymentOrder paymentOrder)
		{
			var tariff = _paymentTariffRepository.GetById(paymentOrder.Type);
			if (tariff == null)
			{
				_logger.LogInformation($"Tariff not found {paymentOrder.Type};id:{paymentOrder.Id}");
				return;
			}

			// The switch has only a default branch, so a found tariff of any type publishes the
			// same message once.
			switch (tariff.Type)
			{
				default:
					{
						_busManager.Publish(new CloudLicenseMessage
						{
							TariffId = tariff.Id,
							PaymentOrder = paymentOrder
						});
						break;
					}
			}
		}
	}
}
