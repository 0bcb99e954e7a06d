using System;

namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    /// <summary>
    /// Quota of a tenant. Sizes are in bytes and held as int, so each one stays below about 2 GiB.
    /// </summary>
    public sealed class TenantQuota
    {
        public long Id { get; set; }

        public int TenantId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Maximum file size that can be uploaded in bytes.
        /// </summary>
        public int MaxFileSize { get; set; }

        /// <summary>
        /// Storage space in bytes.
        /// </summary>
        public int MaxTotalSize { get; set; }

        /// <summary>
        /// Active users in total for all active tenants this owner has.
        /// </summary>
        public int ActiveUsers { get; set; }

        /// <summary>
        /// Special features for this quota.
        /// Something like feature search. Pricing per user.
        /// </summary>
        public string Features { get; set; }

        /// <summary>
        /// Price for single/period quota is added to specific user.
        /// </summary>
        public double Price { get; set; }

        /// <summary>
        /// Stored separately from Price; no relation between the two is enforced here.
        /// </summary>
        public double TotalPrice { get; set; }

        public TenantQuotaState Visible { get; set; }

        /// <summary>
        /// Тариф, соответствующий квоте
        /// </summary>
        public int TariffId { get; set; }

        /// <summary>
        /// Метка времени обновления расчетной квоты
        /// </summary>
        public DateTime Stamp { get; set; }

        /// <summary>
        /// Количество пользователей
        /// </summary>
        public int Quantity { get; set; }

        /// <summary>
        /// Коментарий
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Apply for new quota. In future becomes active.
        /// </summary>
        public DateTime CreateOn { get; set; }
    }
}
