/*
 * One cart line carrying a part number, a unit price and a quantity.
 */
namespace Payments.Services
{
    public sealed class EShopCartItem
    {
        public string partNumber { get; set; }
        public decimal pricePerUnit { get; set; }
        public int quantity { get; set; }
    }
}
