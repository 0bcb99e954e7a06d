/*
 * Holds the reply to the order-create call, which PaymentOrderAsync accepts only when isSuccess is
 * true.
 */
namespace Payments.Services
{
    public sealed class CreateEShopResponse
    {
        public bool isSuccess { get; set; }
        public string orderNumber { get; set; }
        public string widgetToken { get; set; }
        public string[] errors { get; set; }
    }
}
