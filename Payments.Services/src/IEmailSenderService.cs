/*
 * Declares the operation that raises a payment notification for a user's payment order.
 */
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace Payments.Services
{
    public interface IEmailSenderService
    {
        void SendNotificationPayment(User user, PaymentOrder paymentOrder);
    }
}
