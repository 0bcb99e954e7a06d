using Bralanor.Msa.Common.Services.MessageHandling;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Payments.Services
{
	/// <summary>
	/// Takes the refresh that the payment service queues: asks the provider for the order's status,
	/// applies the order once it is paid and saves the new status.
	/// </summary>
	public sealed class RefreshPaymentMessageHandler : IMessageHandler<RefreshPaymentMessage>
	{
		private readonly IPaymentService _paymentService;
		private readonly IPaymentOrderRepository _paymentOrderRepository;
		private static readonly object Sync = new object();

		public RefreshPaymentMessageHandler(IPaymentService paymentService, IPaymentOrderRepository paymentOrderRepository)
		{
			_paymentService = paymentService;
			_paymentOrderRepository = paymentOrderRepository;
		}

		public void Handle(RefreshPaymentMessage message)
		{
			// The bus hands messages to several threads, each with a handler of its own: one refresh
			// at a time, each reading the stored order again, so a refresh queued twice applies a
			// paid order once.
			lock (Sync)
			{
				Refresh(message);
			}
		}

		private void Refresh(RefreshPaymentMessage message)
		{
			var payment = _paymentOrderRepository.GetId(message.PaymentOrder.Id);
			if (payment == null || string.IsNullOrEmpty(payment.ExternalId))
			{
				return;
			}

			var status = _paymentService.GetPaymentStatus(payment.ExternalId);
			if (status == payment.Status)
			{
				return;
			}

			if (status == PaymentStatus.Succeeded)
			{
				_paymentService.Process(payment);
			}

			payment.Status = status;
			_paymentOrderRepository.Save(payment);
		}
	}
}
