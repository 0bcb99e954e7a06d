/*
 * Payment order service that creates, calculates, processes and refreshes orders. It reads orders
 * by id, order id, external id, user or status, and keeps payment details per user.
 */
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;
using TORTELIO.Payments.Contracts.Entities;

namespace TORTELIO.Payments.Contracts
{
    public interface IPaymentService
    {
        /// <summary>
        /// CreatePayment runs synchronously for a CashlessPaymentRequest but returns a Task for a
        /// PaymentRequest, so only the latter is awaited.
        /// </summary>
        PaymentOrder CreatePayment (CashlessPaymentRequest payment);

        Task<PaymentOrder> CreatePayment (PaymentRequest payment);

        PaymentOrder CalcPayment (PaymentRequest payment);

        void Process (PaymentOrder paymentOrder);

        PaymentOrder HandPayment (PaymentRequest payment);

        PaymentOrder GetPaymentById (string id);

        List<PaymentOrder> GetPaymentHistory (int userId, PaymentStatus? status = null);

        /// <summary>
        /// An integer literal binds to this long overload, since int converts implicitly to long
        /// but not to string.
        /// </summary>
        PaymentOrder GetPaymentById (long id);

        List<PaymentOrder> GetPaymentsByStatus (PaymentStatus status);

        bool SetPaymentDetails (PaymentDetails payment);

        PaymentDetails GetPaymentDetails (int userId);

        PaymentOrder RefreshPayment (PaymentOrder payment);

        PaymentOrder GetPaymentByOrderId (string id);

        void RefreshPaymentsByStatus ();

        PaymentStatus GetPaymentStatus (string externalId);

        /// <summary>
        /// Отмена заказа
        /// </summary>
        /// <returns>Статус заказа</returns>
        PaymentStatus CancelPayment (string externalId);
    }
}
