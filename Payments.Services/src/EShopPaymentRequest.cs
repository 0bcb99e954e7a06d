/*
 * Body of the order-create POST, serialized to JSON with property names as written.
 */
namespace Payments.Services
{
    public sealed class EShopPaymentRequest
    {
        public EShopCart cart { get; set; }
        public EShopUserData userData { get; set; }
        public bool isTestOrder { get; set; }
    }
}
