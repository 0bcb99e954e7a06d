/*
 * Wraps the cart lines; PaymentOrderAsync always sends exactly one line.
 */
namespace Payments.Services
{
    public sealed class EShopCart
    {
        public EShopCartItem[] cartLines { get; set; }
    }
}
