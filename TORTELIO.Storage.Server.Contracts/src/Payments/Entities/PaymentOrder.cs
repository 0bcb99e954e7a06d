using System;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;

namespace TORTELIO.Storage.Server.Contracts.Payments.Entities
{
    /// <summary>
    /// Payment order. Amount is a double in roubles with kopecks, so 150.50 means 150 roubles 50
    /// kopecks.
    /// </summary>
    public sealed class PaymentOrder
    {
        public long Id { get; set; }

        /// <summary>
        /// Номер счета
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// Сумма (руб.коп)
        /// </summary>
        public double Amount { get; set; }

        /// <summary>
        /// Пользователь
        /// </summary>
        public int UserId { get; set; }

        /// <summary>
        /// Тип операции
        /// </summary>
        public PaymentStatus Status { get; set; }

        /// <summary>
        /// Тип заказа
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Ссылка на оплату
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Токен подтверждения платежа
        /// </summary>
        public string ConfirmationToken { get; set; }

        /// <summary>
        /// Идентификатор транзакции в системе приема платежей
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Поля для отладки
        /// </summary>
        public string Json { get; set; }

        /// <summary>
        /// Метка времени обновления записи оплаты
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Остаток дней
        /// </summary>
        public double Remaining { get; set; }

        /// <summary>
        /// Остаток дней
        /// </summary>
        public double AdditionalDays { get; set; }

        /// <summary>
        /// Дней действия
        /// </summary>
        public double Days { get; set; }

        /// <summary>
        /// Создавать новую квоту
        /// </summary>
        public bool CreateNewQuota { get; set; }

        /// <summary>
        /// Текущий тариф
        /// </summary>
        public TenantQuota CurrentTariff { get; set; }

        /// <summary>
        /// Сообщение платежной системы об ошибке
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Код писключения
        /// </summary>
        public string ErrorCode { get; set; }
    }
}
