/*
 * Stores one customer's settings as a JSON string.
 */
namespace TORTELIO.Storage.Server.Dal.Settings.Entities
{
    public sealed class CustomerSetting
    {
        public int CustomerId { get; set; }

        public string Json { get; set; }
    }
}
