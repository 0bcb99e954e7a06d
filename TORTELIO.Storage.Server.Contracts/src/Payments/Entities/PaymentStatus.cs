namespace TORTELIO.Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// https://yookassa.ru/developers/payments/payment-process#statuses
    /// </summary>
    public enum PaymentStatus
    {
        /// <summary>
        /// Платеж создан, вы должны перевести пользователя на страницу для подтверждения платежа.
        /// </summary>
        Pending,
        /// <summary>
        /// Платеж зарезервирован, необходимо подтверждение операции.
        /// </summary>
        WaitingForCapture,
        /// <summary>
        /// Платеж прошел успешно.
        /// </summary>
        Succeeded,
        /// <summary>
        /// Платеж отменен. Это может произойти как силами пользователя, так и по правилам Яндекс.Кассы
        /// </summary>
        Canceled
    }
}
