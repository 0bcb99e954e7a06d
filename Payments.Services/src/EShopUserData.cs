/*
 * Buyer and end user of an order; PaymentOrderAsync puts the same EShopUser in both.
 */
namespace Payments.Services
{
    public sealed class EShopUserData
    {
        public EShopUser user { get; set; }
        public EShopUser endUser { get; set; }
    }
}
