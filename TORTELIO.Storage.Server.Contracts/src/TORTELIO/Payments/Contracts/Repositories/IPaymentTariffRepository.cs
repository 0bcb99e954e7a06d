/*
 * Storage contract for payment tariffs: list all, fetch by id, save one, and record a history
 * entry.
 */
using System.Collections.Generic;
using TORTELIO.Payments.Contracts.Entities;

namespace TORTELIO.Payments.Contracts.Repositories
{
    public interface IPaymentTariffRepository
    {
        List<PaymentTariff> GetAll();
        PaymentTariff Save(PaymentTariff item);
        PaymentTariff GetById(int id);
        void SaveHistory(TariffHistory item);
    }
}
