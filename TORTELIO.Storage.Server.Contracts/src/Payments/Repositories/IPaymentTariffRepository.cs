/*
 * Reads all tariffs or one by int id; Save returns a PaymentTariff, while SaveHistory takes a
 * TariffHistory and returns nothing.
 */
using System.Collections.Generic;
using TORTELIO.Payments.Contracts.Entities;

namespace TORTELIO.Storage.Server.Contracts.Payments.Repositories
{
    public interface IPaymentTariffRepository
    {
        List<PaymentTariff> GetAll();
        PaymentTariff Save(PaymentTariff item);
        PaymentTariff GetById(int id);
        void SaveHistory(TariffHistory item);
    }
}
