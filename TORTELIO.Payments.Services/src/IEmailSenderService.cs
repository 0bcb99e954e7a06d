/*
 * Contract for sending a user an e-mail notification about a payment order.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Payments.Services
{
	public interface IEmailSenderService
	{
		void SendNotificationPayment(User user, PaymentOrder paymentOrder);
	}
}
