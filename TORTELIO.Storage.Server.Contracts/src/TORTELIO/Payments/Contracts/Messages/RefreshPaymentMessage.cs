/*
 * Message wrapper around one PaymentOrder, with no other data.
 */
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Payments.Contracts.Messages
{
    public class RefreshPaymentMessage
    {
        public PaymentOrder PaymentOrder { get; set; }
    }
}
