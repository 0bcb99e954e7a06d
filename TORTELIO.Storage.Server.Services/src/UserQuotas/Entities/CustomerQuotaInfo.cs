namespace TORTELIO.Storage.Server.Services.UserQuotas.Entities
{
    /// <summary>
    /// The storage quota of one customer.
    /// </summary>
    public class CustomerQuotaInfo
    {
        public int CustomerId { get; set; }

        public long QuotaSize { get; set; }
    }
}
