/*
 * Checks how tariff prices are derived and how payment orders are found. Tariffs get unique names
 * and external ids, so the GetAll result can be searched for the two rows made in this run. The
 * order belongs to a random user id, so the status queries see only that order.
 */
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Payments.Contracts.Models;
using TORTELIO.Storage.Dal.Postgre.Impl.Payments;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;

namespace TORTELIO.Storage.Dal.Tests;

public class PaymentsTests
{
    [Fact]
    public void TariffPricesFollowTheirPeriodAndOrdersAreFoundByStatus()
    {
        var tariffs = new PaymentTariffRepository(Storage.Connections);
        var yearly = Storage.Unique("yearly");
        var monthly = Storage.Unique("monthly");
        tariffs.Save(new PaymentTariff { Name = yearly, ExternalId = yearly, Price = 1200, Discount = 10, PeriodType = PeriodType.Year, Period = 1 });
        tariffs.Save(new PaymentTariff { Name = monthly, ExternalId = monthly, Price = 100, Discount = 20, PeriodType = PeriodType.Month, Period = 1 });
        var all = tariffs.GetAll();
        // A yearly tariff takes the discount off and is shown per month; a monthly one adds it.
        var year = all.Single(x => x.ExternalId == yearly);
        // For the yearly tariff, 1200 less 10 percent gives the TotalPrice of 1080, and 1080 over
        // 12 months gives the Price of 90.
        Assert.Equal(1080, year.TotalPrice);
        Assert.Equal(90, year.Price);
        // For the monthly tariff, 100 plus 20 percent gives 120.
        Assert.Equal(120, all.Single(x => x.ExternalId == monthly).TotalPrice);
        Assert.Equal(yearly, tariffs.GetById(year.Id).Name);
        // An id of -1 matches no tariff, and the call returns null rather than throwing.
        Assert.Null(tariffs.GetById(-1));

        var orders = new PaymentOrderRepository(Storage.Connections);
        var userId = (int)(Storage.NewId() % int.MaxValue);
        var order = orders.Save(new PaymentOrder { UserId = userId, Amount = 1080, OrderId = Storage.Unique("order"), Status = PaymentStatus.Pending, Description = "Tariff" });
        Assert.Equal(order.Id, orders.GetByOrderId(order.OrderId).Id);
        order.Status = PaymentStatus.Succeeded;
        order.ExternalId = Storage.Unique("yookassa");
        // Saving the same object again updates the stored order. The pending query then comes back
        // empty, the succeeded query has the single row, and the new ExternalId finds it too.
        orders.Save(order);
        Assert.Empty(orders.GetByUserId(userId, PaymentStatus.Pending));
        Assert.Equal(PaymentStatus.Succeeded, orders.GetByUserId(userId, PaymentStatus.Succeeded).Single().Status);
        Assert.Equal(order.Id, orders.GetByExternalId(order.ExternalId).Id);
    }
}
