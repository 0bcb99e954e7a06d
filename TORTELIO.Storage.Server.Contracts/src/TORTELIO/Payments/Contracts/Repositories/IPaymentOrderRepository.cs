/*
 * Storage for payment orders and per-user payment details, with lookups by numeric id, external
 * id, order id, user and status.
 */
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using System.Collections.Generic;

namespace TORTELIO.Payments.Contracts.Repositories
{
    public interface IPaymentOrderRepository
    {
        /// <summary>
        /// Each Save overload returns an item of the type it saved. User ids here are int, as in
        /// IPaymentService.
        /// </summary>
        PaymentOrder Save (PaymentOrder item);

        PaymentDetails Save (PaymentDetails item);

        PaymentDetails GetPaymentDetailsId (int userId);

        List<PaymentOrder> GetByUserId (int userId, PaymentStatus? status = null);

        List<PaymentOrder> GetByStatus (PaymentStatus status);

        PaymentOrder GetId (long id);

        PaymentOrder GetByExternalId (string id);

        PaymentOrder GetByOrderId (string id);
    }
}
