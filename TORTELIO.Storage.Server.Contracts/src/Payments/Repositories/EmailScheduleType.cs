namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    /// <summary>
    /// Тип сообщения
    /// </summary>
    public enum EmailScheduleType
    {
        /// <summary>
        /// Истекла бесплатная лицензия
        /// </summary>
        ExpireLicenseZero = 0,
        /// <summary>
        /// Срок оплаченной лицензии истекает через один день
        /// </summary>
        ExpireLicenseBeforeOneDay = 1,
        /// <summary>
        /// Срок оплаченной лицензии истекает через неделю
        /// </summary>
        ExpireLicenseBeforeSevenDay = 2,
        /// <summary>
        /// Срок оплаченной лицензии истекает через две недели
        /// </summary>
        ExpireLicenseBefore14Day = 3,
        /// <summary>
        /// Срок оплаченной лицензии истек семь дней назад (15 день для бесплатной лицензии)
        /// </summary>
        ExpireLicenseAfter7Days = 4,
        /// <summary>
        /// Лицензия активирована, срок определён
        /// </summary>
        ActivationLicense = 5
    }
}
