/*
 * Message pairing a PaymentOrder with the numeric id of a tariff.
 */
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Payments.Contracts.Messages
{
    public class CloudLicenseMessage
    {
        public PaymentOrder PaymentOrder { get; set; }

        public int TariffId { get; set; }
    }
}
