/*
 * Message carrying a cashless payment request together with its PaymentOrder.
 */
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Payments.Contracts.Messages
{
    public sealed class CashlessRequestMessage
    {
        public CashlessPaymentRequest Request;

        public PaymentOrder PaymentOrder { get; set; }
    }
}
