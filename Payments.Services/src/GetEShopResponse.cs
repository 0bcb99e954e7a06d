/*
 * Shapes of the order-details reply that GetPaymentStatus deserializes, together with the enums
 * used by both the create and the lookup calls. The shown code reads only
 * Order.Payment.paymentStatus. EShopUser is also reused as the buyer in the create request.
 */
using System;

namespace Payments.Services
{
    public sealed class GetEShopResponse
    {
        public EShopOrder Order { get; set; }
    }

    public sealed class EShopOrder
    {
        public DateTime creationDate { get; set; }
        public string orderNumber { get; set; }
        public EShopOrderStatus orderStatus { get; set; }
        public bool isTestOrder { get; set; }
        public EShopUser User { get; set; }
        public EShopPayment Payment { get; set; }
        /// <summary>
        /// Left untyped, so each line arrives as whatever Newtonsoft builds for raw JSON.
        /// </summary>
        public object[] orderLines { get; set; }
    }

    public sealed class EShopUser
    {
        public EShopUserType userType { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string middleName { get; set; }
        public string phone { get; set; }
    }

    public sealed class EShopPayment
    {
        public DateTime creationDate { get; set; }
        public DateTime paymentDate { get; set; }
        public string orderNumber { get; set; }
        public double price { get; set; }
        public string currencyCode { get; set; }
        /// <summary>
        /// When the field is missing, it keeps the default value 0, which is Unknown, and so maps
        /// to Pending.
        /// </summary>
        public EShopPaymentState paymentStatus { get; set; }
    }

    public enum EShopOrderStatus
    {
        Unknown,
        AwaitingForPayment,
        InProgress,
        PartlyCompleted,
        Completed,
        Error,
        PartlyCompletedAndHasError,
        Cancelled,
        AwaitingForApproval,
        Created,
        PlacedWithTheVendor,
        PartlyPlacedWithTheVendor,
        Expired
    }

    /// <summary>
    /// Values follow declaration order from 0, so a numeric payload of 2 reads as IsPaid.
    /// </summary>
    public enum EShopPaymentState
    {
        Unknown,
        IsNotPaid,
        IsPaid,
        Canceled,
        PartlyPaid
    }

    /// <summary>
    /// With no converter shown, Newtonsoft writes these as numbers, so Juridical is sent as 1.
    /// </summary>
    public enum EShopUserType
    {
        Physical,
        Juridical
    }
}
