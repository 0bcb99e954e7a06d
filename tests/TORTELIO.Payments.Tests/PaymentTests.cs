/*
 * Tests the payment service as the storage host wires it, against the real database, message bus
 * and licence server from PaymentsHost. Most tests create a fresh tenant and tariff with raw SQL,
 * so they stay independent in the shared database. The flows covered are: embedded orders that
 * stay pending, get canceled or succeed; cashless orders sent to the bus; pricing and credit when
 * a tenant already has a quota; refusals for bad input; payment details; and reloading of message
 * settings. Work done by bus handlers on other threads is awaited with PaymentsHost.WaitFor rather
 * than assumed to be finished.
 */
using System.Net;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Payments.Contracts.Repositories;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Payments.Entities;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using Yandex.Checkout.V3;
using PaymentStatus = TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus;

namespace TORTELIO.Payments.Tests;

/// <summary>
/// All payment tests share one PaymentsHost, and xUnit runs them one after another.
/// </summary>
[Collection("payments")]
public sealed class PaymentTests
{
    readonly PaymentsHost _host;
    readonly IPaymentService _payments;
    readonly IPaymentOrderRepository _orders;
    readonly ITenantQuotaRepository _quotas;

    public PaymentTests(PaymentsHost host)
    {
        _host = host;
        _payments = host.Get<IPaymentService>();
        _orders = host.Get<IPaymentOrderRepository>();
        _quotas = host.Get<ITenantQuotaRepository>();
    }

    /// <summary>
    /// Creates an embedded order for a new tenant on a new CloudOffice tariff at the default price
    /// of 100. The expected amount is 100 × quantity: 3 gives 300 and 4 gives 400, as the tests
    /// below assert.
    /// </summary>
    async Task<(PaymentOrder Order, int Tenant, string Email)> NewOrder(int quantity = 3)
    {
        var (tenant, _, email) = _host.NewTenant();
        var tariff = _host.NewTariff(PaymentTariffType.CloudOffice);
        var order = await _payments.CreatePayment(new PaymentRequest { TariffId = tariff, UserId = tenant, Quantity = quantity, Type = PaymentRequestType.Embedded });
        return (order, tenant, email);
    }

    [Fact]
    public async Task Order_for_a_tariff_is_saved_pending_with_the_provider_payment_and_listed_in_history()
    {
        var (order, tenant, _) = await NewOrder();

        Assert.Equal(PaymentStatus.Pending, order.Status);
        Assert.Equal(300, order.Amount);
        // The order holds the provider's payment id, a payment URL and a confirmation token as
        // soon as it is created.
        Assert.NotEmpty(order.ExternalId);
        Assert.NotEmpty(order.Url);
        Assert.NotEmpty(order.ConfirmationToken);
        // History includes pending orders; the next two lines show that the status filter applies.
        var stored = Assert.Single(_payments.GetPaymentHistory(tenant));
        Assert.Equal((order.Id, order.ExternalId, PaymentStatus.Pending), (stored.Id, stored.ExternalId, stored.Status));
        Assert.Single(_payments.GetPaymentHistory(tenant, PaymentStatus.Pending));
        Assert.Empty(_payments.GetPaymentHistory(tenant, PaymentStatus.Succeeded));
    }

    [Fact]
    public async Task Unpaid_order_stays_pending_and_gives_no_quota()
    {
        var (order, tenant, _) = await NewOrder();

        Assert.Equal(PaymentStatus.Pending, _payments.GetPaymentStatus(order.ExternalId));
        Assert.Equal(PaymentStatus.Pending, _payments.GetPaymentByOrderId(order.OrderId).Status);
        // Gives the bus handlers half a second, after which the stored order must still be pending
        // and no quota may exist.
        await Task.Delay(500);
        Assert.Equal(PaymentStatus.Pending, _orders.GetId(order.Id).Status);
        Assert.Null(_quotas.GetByTenantId(tenant));
    }

    [Fact]
    public async Task Canceled_order_is_saved_canceled_on_refresh_and_gives_no_quota()
    {
        var (order, tenant, _) = await NewOrder();

        // CancelPayment returns the new status, and the provider then reports the payment as
        // canceled too.
        Assert.Equal(PaymentStatus.Canceled, _payments.CancelPayment(order.ExternalId));
        Assert.Equal(PaymentStatus.Canceled, _payments.GetPaymentStatus(order.ExternalId));
        // Its return value is not used; the stored status is polled afterwards.
        _payments.GetPaymentById(order.Id);
        await PaymentsHost.WaitFor(() => _orders.GetId(order.Id).Status == PaymentStatus.Canceled);
        Assert.Null(_quotas.GetByTenantId(tenant));
    }

    [Fact]
    public async Task Paid_order_raises_the_quota_writes_history_and_sends_the_activation_mail()
    {
        var (order, tenant, email) = await NewOrder(quantity: 4);

        // Marks the provider payment with this external id as succeeded, then reads the order by
        // its order id.
        InProcessPayments.SetSucceeded(order.ExternalId);
        _payments.GetPaymentByOrderId(order.OrderId);

        await PaymentsHost.WaitFor(() => _orders.GetId(order.Id).Status == PaymentStatus.Succeeded);
        var quota = _quotas.GetByTenantId(tenant);
        // The quota takes the user count from the order (4). MaxTotalSize is 10 × 1024 = 10240,
        // the disk space NewTariff gives by default. The quota is active.
        Assert.Equal((order.Type, 4, 10 * 1024, TenantQuotaState.Active), (quota.TariffId, quota.ActiveUsers, quota.MaxTotalSize, quota.Visible));
        // The quota runs for one month from payment; the five-minute window covers the time
        // between payment and this check.
        Assert.InRange(quota.Stamp, DateTime.UtcNow.AddMonths(1).AddMinutes(-5), DateTime.UtcNow.AddMonths(1));
        using (var db = _host.Db())
        {
            // Dapper fills the tuple by column position; ":tenant" is a named parameter.
            var history = db.Query<(long TariffId, double Amount, int IsActive)>(@"SELECT ""TariffId"",""Amount"",""IsActive"" FROM public.""PaymentsHistory"" WHERE ""TenantId""=:tenant", new { tenant });
            // Exactly one active history row, for 400 = 100 × 4.
            Assert.Equal((order.Type, 400d, (int)TariffHistoryState.Active), Assert.Single(history));
        }
        // The bus keeps published messages by type, and exactly one activation mail must go to
        // this tenant's email. "Anna" is the contact first name that NewTenant inserts.
        var mail = Assert.Single(_host.Get<ISingleRmqBus>().GetMessageExchange<SendEmailNotificationMessage>(nameof(SendEmailNotificationMessage)), m => m.ToEmail == email);
        Assert.Equal(("TORTELIO cloud License", "Anna"), (mail.Subject, mail.ToName));
    }

    [Fact]
    public void Licence_issue_is_refused_by_the_licence_server()
    {
        var (tenant, _, _) = _host.NewTenant();

        // The licence server answers 403, which reaches the caller as a WebException carrying an
        // HttpWebResponse.
        var refused = Assert.Throws<WebException>(() => _host.Get<IR7CommonService>().CreateLicense(tenant, 1, "cloud-office"));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
    }

    [Fact]
    public void Cashless_order_is_priced_and_queued_only_with_email_and_phone()
    {
        var (tenant, _, email) = _host.NewTenant();
        var tariff = _host.NewTariff(PaymentTariffType.CloudOffice);
        var request = new CashlessPaymentRequest { TariffId = tariff, UserId = tenant, Quantity = 2, Email = email, Phone = "79001234567", Company = "Example" };

        // A cashless order of 2 users at 100 is priced at 200.
        var order = _payments.CreatePayment(request);

        Assert.Equal(200, order.Amount);
        // It gets no provider payment and no history row; it is only published to the bus.
        Assert.Empty(_payments.GetPaymentHistory(tenant));
        Assert.Contains(_host.Get<ISingleRmqBus>().GetMessageExchange<CashlessRequestMessage>(nameof(CashlessRequestMessage)), m => m.Request.Email == email && m.PaymentOrder.OrderId == order.OrderId);
        // Leaving out the email, or below the phone, throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => _payments.CreatePayment(new CashlessPaymentRequest { TariffId = tariff, UserId = tenant, Phone = "79001234567" }));
        Assert.Throws<InvalidDataException>(() => _payments.CreatePayment(new CashlessPaymentRequest { TariffId = tariff, UserId = tenant, Email = email }));
    }

    [Theory]
    [InlineData(PaymentTariffType.CloudOffice, 300, 10)]
    [InlineData(PaymentTariffType.CloudBusiness, 100, 10)]
    [InlineData(PaymentTariffType.CloudCorporative, 300, 30)]
    [InlineData(PaymentTariffType.Free3000Files, 0, 10)]
    public void Price_and_disk_space_follow_the_tariff_type(PaymentTariffType type, double amount, int diskSpaceGb)
    {
        var (tenant, _, _) = _host.NewTenant();
        var request = new PaymentRequest { TariffId = _host.NewTariff(type), UserId = tenant, Quantity = 3 };

        var order = _payments.CalcPayment(request);

        Assert.Equal(amount, order.Amount);
        // CalcPayment writes the tariff's disk space into the request it was given, so the request
        // is changed by the call.
        Assert.Equal(diskSpaceGb, request.DiskSpaceGb);
        // The tenant has no quota yet, so a new one would be created.
        Assert.True(order.CreateNewQuota);
    }

    [Fact]
    public void Existing_plan_can_be_extended_with_credit_but_not_decreased()
    {
        var (tenant, _, _) = _host.NewTenant();
        var tariff = _host.NewTariff(PaymentTariffType.CloudOffice);
        // An existing quota for 5 users, created 15 days ago and ending in 45 days.
        _quotas.Save(new TenantQuota { TenantId = tenant, TariffId = tariff, ActiveUsers = 5, MaxTotalSize = 5 * 10 * 1024, Price = 100, Stamp = DateTime.UtcNow.AddDays(45), CreateOn = DateTime.UtcNow.AddDays(-15) });

        // Asking for fewer users (2 < 5) on the existing plan throws ApiException with StateError.
        var fewerUsers = Assert.Throws<ApiException>(() => _payments.CalcPayment(new PaymentRequest { TariffId = tariff, UserId = tenant, Quantity = 2 }));
        Assert.Equal(ApiStatusCode.StateError, fewerUsers.Code);
        // The same user count extends the existing quota: credit from the unused 45 days remains
        // and buys extra days.
        var renewal = _payments.CalcPayment(new PaymentRequest { TariffId = tariff, UserId = tenant, Quantity = 5 });
        Assert.False(renewal.CreateNewQuota);
        Assert.True(renewal.Remaining > 0);
        Assert.True(renewal.AdditionalDays > 0);
    }

    [Fact]
    public async Task Paid_order_history_runs_from_the_quota_start_to_its_end()
    {
        var (order, tenant, _) = await NewOrder();

        InProcessPayments.SetSucceeded(order.ExternalId);
        _payments.GetPaymentByOrderId(order.OrderId);

        await PaymentsHost.WaitFor(() => _orders.GetId(order.Id).Status == PaymentStatus.Succeeded);
        var quota = _quotas.GetByTenantId(tenant);
        using var db = _host.Db();
        // QuerySingle also checks that exactly one history row was written for the tenant.
        var history = db.QuerySingle<(DateTime StartDate, DateTime FinishDate)>(@"SELECT ""StartDate"",""FinishDate"" FROM public.""PaymentsHistory"" WHERE ""TenantId""=:tenant", new { tenant });
        Assert.True(history.StartDate < history.FinishDate);
        // The history end matches the quota's Stamp within one second either way.
        Assert.InRange(history.FinishDate, quota.Stamp.AddSeconds(-1), quota.Stamp.AddSeconds(1));
    }

    [Fact]
    public void Credit_on_a_free_tariff_gives_no_extra_days()
    {
        var (tenant, _, _) = _host.NewTenant();
        var paid = _host.NewTariff(PaymentTariffType.CloudOffice);
        _quotas.Save(new TenantQuota { TenantId = tenant, TariffId = paid, ActiveUsers = 5, MaxTotalSize = 5 * 10 * 1024, Price = 100, Stamp = DateTime.UtcNow.AddDays(45), CreateOn = DateTime.UtcNow.AddDays(-15) });

        // The tenant switches from the paid quota to a free tariff.
        var order = _payments.CalcPayment(new PaymentRequest { TariffId = _host.NewTariff(PaymentTariffType.Free3000Files), UserId = tenant, Quantity = 5 });

        Assert.True(order.Remaining > 0);
        // Credit from the unused paid days still shows as Remaining, but a free tariff turns it
        // into no extra days.
        Assert.Equal(0, order.AdditionalDays);
    }

    [Fact]
    public void Unknown_tariff_tenant_or_order_and_manual_payment_without_the_token_are_refused()
    {
        var (tenant, _, _) = _host.NewTenant();
        var tariff = _host.NewTariff(PaymentTariffType.CloudOffice);

        // Negating the fresh ids gives ids these tests never create, so lookups for the tariff and
        // then the tenant fail.
        Assert.Throws<InvalidDataException>(() => _payments.CalcPayment(new PaymentRequest { TariffId = -tariff, UserId = tenant }));
        Assert.Throws<InvalidDataException>(() => _payments.CalcPayment(new PaymentRequest { TariffId = tariff, UserId = -tenant }));
        // An unknown order id throws EntryPointNotFoundException.
        Assert.Throws<EntryPointNotFoundException>(() => _payments.GetPaymentByOrderId(Guid.NewGuid().ToString()));
        // A manual payment with a wrong token throws AccessViolationException, and the next line
        // shows nothing was recorded.
        Assert.Throws<AccessViolationException>(() => _payments.HandPayment(new PaymentRequest { TariffId = tariff, UserId = tenant, Token = "guess" }));
        Assert.Empty(_payments.GetPaymentHistory(tenant));
    }

    [Fact]
    public void Payment_details_are_saved_and_read_back()
    {
        var (tenant, _, _) = _host.NewTenant();
        var values = new List<PaymentDetailsParameter> { new() { Key = "inn", Value = "7700000000" } };

        Assert.True(_payments.SetPaymentDetails(new PaymentDetails { UserId = tenant, Values = values }));
        // The same list is reused, so the second save sends the same key with a new value.
        values[0].Value = "7711111111";
        _payments.SetPaymentDetails(new PaymentDetails { UserId = tenant, Values = values });

        // The second save replaced the value; it did not add a second entry for the key.
        Assert.Equal("7711111111", Assert.Single(_payments.GetPaymentDetails(tenant).Values).Value);
    }

    [Fact]
    public void Message_settings_load_again_after_a_failed_first_load()
    {
        // The service is built directly over a repository whose first load fails.
        var repository = new FailingOnceSettings();
        var settings = new TORTELIO.Payments.Services.MessageSettingsService(repository);

        // The first Get fails with the repository's TimeoutException.
        Assert.Throws<TimeoutException>(() => settings.Get("Greeting"));
        // The second Get runs on another thread and must finish within 5 seconds with the loaded
        // value. So the failed first load must neither block later reads nor leave the settings
        // empty.
        var second = Task.Run(() => settings.Get("Greeting"));
        Assert.True(second.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("Hello", second.Result);
    }

    sealed class FailingOnceSettings : TORTELIO.Storage.Server.Dal.Messages.IMessageSettingsRepository
    {
        /// <summary>
        /// Counts GetAll calls: the first call throws, and later ones return the single "Greeting"
        /// entry. The other members return empty results or the given default.
        /// </summary>
        int _loads;
        public IEnumerable<MessageSettingsData> GetAll() => _loads++ == 0 ? throw new TimeoutException() : [new MessageSettingsData { Key = "Greeting", Value = "Hello" }];
        public IEnumerable<MessageSettingsData> Get(string key) => [];
        public string GetDefault(string key, string def) => def;
        public List<MessageSettingsData> Get(IEnumerable<string> keys) => [];
        public void Save(MessageSettingsData data) { }
        public void Delete(string key, string lang) { }
    }
}
