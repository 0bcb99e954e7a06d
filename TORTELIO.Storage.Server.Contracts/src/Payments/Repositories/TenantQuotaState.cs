namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    /// <summary>
    /// Флаг отображения маркетинговых карточек тарифов
    /// </summary>
    public enum TenantQuotaState
    {
        /// <summary>
        /// Не показывать
        /// </summary>
        None,
        /// <summary>
        /// Показывать карточку с тарифом
        /// </summary>
        Visible,
        /// <summary>
        /// Оплаченная квота
        /// </summary>
        Active
    }
}
