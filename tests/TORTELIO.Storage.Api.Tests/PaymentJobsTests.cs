/*
 * Drives the payment, tariff, tenant and licence routes through the host's HTTP pipeline.
 * NewTenant makes a user who owns a fresh customer with an alias, and NewTariff writes a tariff
 * straight into the database, since no route creates one. Call sends every request, with optional
 * Basic credentials and a JSON body, and returns the status with the body parsed as JSON when it
 * looks like JSON. Order states move only when the test changes the payment on the payment side
 * and then asks UpdateState, so the tests poll History until the new state is stored.
 */
using System.Net;
using System.Text;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using LicenseServer;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using TORTELIO.Payments.Contracts;
using TORTELIO.Payments.Contracts.Entities;
using TORTELIO.Payments.Contracts.Messages;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Payments.Repositories;
using TORTELIO.Storage.Server.Dal.Auth;
using InProcessPayments = Yandex.Checkout.V3.InProcessPayments;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// Payments through the host's HTTP pipeline: tariffs and the trial, payment orders (the billing
/// stand-in keeps them unpaid; only these tests mark one paid), tenants and their quota, licences
/// refused by the licence-server stand-in.
/// </summary>
[Collection("api")]
public sealed class PaymentJobsTests
{
    /// <summary>
    /// The address where the licence test starts its own licence server.
    /// </summary>
    const string LicenseUrl = "http://127.0.0.1:5333";

    readonly ApiHost _host;
    readonly HttpClient _client;

    public PaymentJobsTests(ApiHost host)
    {
        _host = host;
        // One client shared by all calls; credentials are set per request in Call.
        _client = host.Client();
    }

    /// <summary>A user of a new customer (the tenant) that it owns, the customer with an alias.</summary>
    (User User, string Password, Customer Tenant) NewTenant()
    {
        // The user's new customer becomes the tenant, and its unique alias is used in the profile
        // URL lookup.
        var (user, password) = _host.NewUser();
        var customers = _host.Get<ICustomerRepository>();
        var customer = customers.Get(user.CustomerId);
        customer.Alias = ApiHost.Unique("pay");
        customers.Update(customer);
        // Ownership lets the routes find the tenant from the user.
        customers.ChangeOwner((long)customer.Id, user.Id);
        return (user, password, customer);
    }

    NpgsqlConnection Db()
    {
        // Opens a connection to the host's storage database using its configured connection
        // string.
        var connection = new NpgsqlConnection(_host.Get<IConfiguration>().GetConnectionString("R7StorageServer"));
        connection.Open();
        return connection;
    }

    /// <summary>An enabled monthly tariff (no route adds tariffs); DiskSpace in Mb.</summary>
    int NewTariff(PaymentTariffType type, float price = 100, int diskSpace = 10240)
    {
        using var db = Db();
        // Inserts the tariff with Period 1 and IsEnabled 1, and returns the new Id through
        // RETURNING.
        return db.ExecuteScalar<int>(@"INSERT INTO public.""Tariffs"" (""Name"",""Price"",""Type"",""GroupId"",""Period"",""IsEnabled"",""DiskSpace"",""DiskSpacePrice"",""Discount"",""PeriodType"")
            VALUES (:name,:price,:type,0,1,1,:diskSpace,0,0,0) RETURNING ""Id""", new { name = ApiHost.Unique("tariff"), price, type = (int)type, diskSpace });
    }

    async Task<(HttpStatusCode Status, JToken Body)> Call(HttpMethod method, string url, (User User, string Password)? who = null, object body = null)
    {
        var request = new HttpRequestMessage(method, url);
        // Without who, the request goes unauthenticated.
        if (who != null)
            request.Headers.Authorization = ApiHost.Basic(who.Value.User.Login, who.Value.Password);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        var answer = await _client.SendAsync(request);
        var text = await answer.Content.ReadAsStringAsync();
        JToken json = null;
        // Only bodies starting with { or [ are parsed; any other text is returned as a JSON string
        // value.
        if (text.StartsWith("{") || text.StartsWith("["))
            json = JToken.Parse(text);
        return (answer.StatusCode, json ?? text);
    }

    [Fact]
    public async Task Health_check_answers_anyone()
    {
        Assert.Equal(HttpStatusCode.OK, (await Call(HttpMethod.Get, "/api/Health")).Status);
    }

    [Fact]
    public async Task Tariffs_are_listed_and_a_new_tenant_gets_the_monthly_trial_on_its_first_look()
    {
        var (user, password, tenant) = NewTenant();
        var me = (user, password);
        NewTariff(PaymentTariffType.MonthlyTrial, price: 0, diskSpace: 5120);
        var office = NewTariff(PaymentTariffType.CloudOffice);

        // Listing tariffs needs a signed-in user.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/Tariff")).Status);
        var list = await Call(HttpMethod.Get, "/api/Tariff", me);
        Assert.Contains(list.Body, x => (int)x["Id"] == office);

        // The first look assigns the trial and answers nothing; the next one shows it.
        Assert.Equal(HttpStatusCode.NoContent, (await Call(HttpMethod.Get, "/api/Tariff/getUserTariff", me)).Status);
        var (status, trial) = await Call(HttpMethod.Get, "/api/Tariff/getUserTariff", me);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((int)PaymentTariffType.MonthlyTrial, (int)trial["Tariff"]["Type"]);
        // The tenant record's Id equals the trial tariff's Id. Its status is 0, and it allows one
        // user with one already counted.
        Assert.Equal(((int)trial["Tariff"]["Id"], 0, 1d, 1d), ((int)trial["Id"], (int)trial["Status"], (double)trial["UserCounter"]["CurrentAmount"], (double)trial["UserCounter"]["PossibleAmount"]));
        // The disk limit is the tariff's DiskSpace, which is 5120 for this trial.
        Assert.Equal((double)trial["Tariff"]["DiskSpace"], (double)trial["DiskCounter"]["PossibleAmount"]);
        // The trial ends one month from now, with five minutes of slack for test time.
        Assert.InRange((DateTime)trial["Date"], DateTime.UtcNow.AddMonths(1).AddMinutes(-5), DateTime.UtcNow.AddMonths(1));
        // The trial is also written to the tenant's quota row.
        Assert.Equal((int)trial["Id"], _host.Get<ITenantQuotaRepository>().GetByTenantId(tenant.Id).TariffId);

        // Another customer's tariff is refused.
        var other = NewTenant();
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Get, "/api/Tariff/getUserTariff?userId=" + other.Tenant.Id, me)).Status);
    }

    [Fact]
    public async Task Paid_order_raises_the_tenant_quota_writes_history_and_queues_the_activation_mail()
    {
        var (user, password, tenant) = NewTenant();
        var me = (user, password);
        var tariff = NewTariff(PaymentTariffType.CloudOffice);

        // Two users at the tariff's price of 100 give an Amount of 200. The order is created
        // unpaid (status 0) with a payment URL and an external id.
        var (status, order) = await Call(HttpMethod.Post, "/api/Payment/create", me, new { TariffId = tariff, Quantity = 2, Type = "Embedded" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal((tenant.Id, 200d, 0), ((int)order["UserId"], (double)order["Amount"], (int)order["Status"]));
        Assert.NotEmpty((string)order["Url"]);
        var externalId = (string)order["ExternalId"];
        Assert.Equal(0, (int)(await Call(HttpMethod.Get, "/api/Payment?externalId=" + externalId, me)).Body["Status"]);

        // The customer pays at the provider: here only the test can mark the stand-in's payment paid.
        InProcessPayments.SetSucceeded(externalId);
        JToken paid = null;
        // Repeats up to 50 times: asks UpdateState to refresh the order, waits 200 ms, and looks
        // for a Succeeded entry in History.
        for (var i = 0; i < 50 && paid == null; i++)
        {
            Assert.Equal(HttpStatusCode.OK, (await Call(HttpMethod.Get, "/api/Payment/UpdateState?orderId=" + order["OrderId"], me)).Status);
            await Task.Delay(200);
            paid = (await Call(HttpMethod.Get, $"/api/Payment/History?userId={tenant.Id}&status=Succeeded", me)).Body.SingleOrDefault();
        }
        Assert.Equal((long)order["Id"], (long)paid["Id"]);

        var quota = Assert.Single((await Call(HttpMethod.Get, "/api/TenantsTariff/getByUserId", me)).Body);
        // The quota takes the tariff, the two bought users, the tariff's default 10240 disk space,
        // and the Active state.
        Assert.Equal((tariff, 2, 10240, (int)TenantQuotaState.Active), ((int)quota["TariffId"], (int)quota["ActiveUsers"], (int)quota["MaxTotalSize"], (int)quota["Visible"]));
        using (var db = Db())
            Assert.Equal((long)tariff, db.QuerySingle<long>(@"SELECT ""TariffId"" FROM public.""PaymentsHistory"" WHERE ""TenantId""=:id AND ""IsActive""=1", new { id = tenant.Id }));
        // An activation mail for the owner's address must have been published on the bus,
        // addressed to the name the test user is created with.
        var mail = Assert.Single(_host.Get<ISingleRmqBus>().GetMessageExchange<SendEmailNotificationMessage>(nameof(SendEmailNotificationMessage)), m => m.ToEmail == user.Email);
        Assert.Equal("Anna", mail.ToName);

        // A paid plan can grow but not shrink.
        var fewer = await Call(HttpMethod.Post, "/api/Payment/calc", me, new { TariffId = tariff, Quantity = 1 });
        Assert.Equal(HttpStatusCode.Conflict, fewer.Status);
        Assert.StartsWith("Can not decrease active users count", (string)fewer.Body["Description"]);
    }

    [Fact]
    public async Task Unpaid_order_stays_pending_and_a_canceled_one_is_stored_canceled_without_quota()
    {
        var (user, password, tenant) = NewTenant();
        var me = (user, password);
        var tariff = NewTariff(PaymentTariffType.CloudOffice);
        // One order of type Wap is left unpaid, and one Embedded order is canceled below.
        var pending = (await Call(HttpMethod.Post, "/api/Payment/create", me, new { TariffId = tariff, Quantity = 1, Type = "Wap" })).Body;
        var canceled = (await Call(HttpMethod.Post, "/api/Payment/create", me, new { TariffId = tariff, Quantity = 1, Type = "Embedded" })).Body;

        // The code offers no route to cancel: the service is asked, the refresh stores the status.
        Assert.Equal(TORTELIO.Storage.Server.Contracts.Payments.Entities.PaymentStatus.Canceled, _host.Get<IPaymentService>().CancelPayment((string)canceled["ExternalId"]));
        // Polls History for a Canceled entry, calling UpdateState and waiting 200 ms each round,
        // at most 50 times.
        for (var i = 0; i < 50 && (await Call(HttpMethod.Get, $"/api/Payment/History?userId={tenant.Id}&status=Canceled", me)).Body.SingleOrDefault() == null; i++)
        {
            await Call(HttpMethod.Get, "/api/Payment/UpdateState?orderId=" + canceled["OrderId"], me);
            await Task.Delay(200);
        }
        // The pending order is refreshed once too, to show that a refresh does not change it.
        await Call(HttpMethod.Get, "/api/Payment/UpdateState?orderId=" + pending["OrderId"], me);
        await Task.Delay(500);

        var history = (await Call(HttpMethod.Get, "/api/Payment/History?userId=" + tenant.Id, me)).Body;
        Assert.Equal(2, history.Count());
        // History keeps both orders, the pending one with status 0 and the canceled one with
        // status 3, and no quota is created.
        Assert.Equal(0, (int)history.Single(x => (long)x["Id"] == (long)pending["Id"])["Status"]);
        Assert.Equal(3, (int)history.Single(x => (long)x["Id"] == (long)canceled["Id"])["Status"]);
        Assert.Empty((await Call(HttpMethod.Get, "/api/TenantsTariff/getByUserId", me)).Body);

        // An order id the host does not know makes UpdateState answer with InternalServerError.
        var unknown = await Call(HttpMethod.Get, "/api/Payment/UpdateState?orderId=" + Guid.NewGuid(), me);
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.Status);
    }

    [Fact]
    public async Task Cashless_order_needs_email_and_phone_manual_payment_needs_the_token_and_details_are_kept()
    {
        var (user, password, tenant) = NewTenant();
        var me = (user, password);
        var tariff = NewTariff(PaymentTariffType.CloudOffice);

        // Three users at 100 give 300. A cashless request naming the order must be published on
        // the bus.
        var (status, order) = await Call(HttpMethod.Post, "/api/Payment/createCashless", me, new { TariffId = tariff, Quantity = 3, Email = user.Email, Phone = "79001234567", Company = "Example" });
        Assert.Equal((HttpStatusCode.OK, 300d, tenant.Id), (status, (double)order["Amount"], (int)order["UserId"]));
        Assert.Contains(_host.Get<ISingleRmqBus>().GetMessageExchange<CashlessRequestMessage>(nameof(CashlessRequestMessage)), m => m.PaymentOrder.OrderId == (string)order["OrderId"]);
        var noPhone = await Call(HttpMethod.Post, "/api/Payment/createCashless", me, new { TariffId = tariff, Quantity = 3, Email = user.Email });
        // Leaving out the phone is refused with this description.
        Assert.Equal("Create payment phone can not be empty", (string)noPhone.Body["Description"]);

        // A manual payment with a wrong token is refused. History stays empty, even after the
        // cashless order above.
        var hand = await Call(HttpMethod.Post, "/api/Payment/hand", me, new { TariffId = tariff, Quantity = 3, Token = "guess" });
        Assert.Equal("Access rights", (string)hand.Body["Description"]);
        Assert.Empty((await Call(HttpMethod.Get, "/api/Payment/History?userId=" + tenant.Id, me)).Body);

        var values = new[] { new { Key = "INN", Value = "7701234567" }, new { Key = "KPP", Value = "770101001" } };
        // Details are stored as key/value pairs and read back in the same order.
        Assert.Equal("true", (string)(await Call(HttpMethod.Post, "/api/Payment/setPaymentDetails", me, new { UserId = tenant.Id, Values = values })).Body);
        var details = (await Call(HttpMethod.Get, "/api/Payment/getPaymentDetails?userId=" + tenant.Id, me)).Body;
        Assert.Equal(new[] { "INN=7701234567", "KPP=770101001" }, details["Values"].Select(x => x["Key"] + "=" + x["Value"]));
    }

    [Fact]
    public async Task Tenant_is_found_by_owner_email_and_profile_address_and_its_quota_only_by_its_own_users()
    {
        var (user, password, tenant) = NewTenant();
        var me = (user, password);
        var other = NewTenant();

        // Lookup by owner email needs no credentials, and an unknown email gives NotFound.
        Assert.Equal(tenant.Id, (int)(await Call(HttpMethod.Get, "/api/Tenant/getByEmail?email=" + user.Email)).Body["Id"]);
        Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Get, "/api/Tenant/getByEmail?email=" + ApiHost.Unique("nobody") + "@example.com")).Status);
        // The profile URL is matched by the tenant's alias as its first host label. An empty URL
        // gives BadRequest.
        Assert.Equal(tenant.Id, (int)(await Call(HttpMethod.Get, $"/api/Tenant/getByProfile?profileUrl=https://{tenant.Alias}.portal.example/profile")).Body["Id"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Get, "/api/Tenant/getByProfile?profileUrl=")).Status);

        var trial = NewTariff(PaymentTariffType.MonthlyTrial, price: 0);
        // The quota is saved directly through the repository, with no payment involved.
        _host.Get<ITenantQuotaRepository>().Save(new TenantQuota { TenantId = tenant.Id, TariffId = trial, ActiveUsers = 5, MaxTotalSize = 2048, Stamp = DateTime.UtcNow.AddDays(3), CreateOn = DateTime.UtcNow });
        var quota = Assert.Single((await Call(HttpMethod.Get, "/api/TenantsTariff/getByUserId?userId=" + tenant.Id, me)).Body);
        Assert.Equal((trial, 5, 2048), ((int)quota["TariffId"], (int)quota["ActiveUsers"], (int)quota["MaxTotalSize"]));
        // Asking for another tenant's quota gives Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/TenantsTariff/getByUserId?userId=" + other.Tenant.Id, me)).Status);
    }

    [Fact]
    public async Task Licence_code_and_activation_are_refused_by_the_licence_server_and_an_unknown_key_is_not_valid()
    {
        var (user, password, _) = NewTenant();
        var me = (user, password);
        // Activation reads the tenant's tariff: the tenant takes the trial first.
        NewTariff(PaymentTariffType.MonthlyTrial, price: 0);
        // This first look assigns the trial that activation later reads.
        await Call(HttpMethod.Get, "/api/Tariff/getUserTariff", me);
        var server = LicenseServerApp.Create(new[] { "--urls", LicenseUrl, "--Logging:LogLevel:Default", "Warning" });
        await server.StartAsync();
        using var db = Db();
        // Saves any existing licence URL rows so the finally block can restore them.
        var before = db.Query<(string Key, string Value, string Lang)>(@"SELECT ""Key"",""Value"",""Lang"" FROM public.""MessageSettings"" WHERE ""Key""='space.license.url'").ToList();
        try
        {
            // The installation points the licence server setting at this machine.
            db.Execute(@"DELETE FROM public.""MessageSettings"" WHERE ""Key""='space.license.url'; INSERT INTO public.""MessageSettings"" (""Key"",""Value"") VALUES ('space.license.url',:url)", new { url = LicenseUrl });
            // The settings service caches settings, so it is refreshed after every change here.
            _host.Get<IMessageSettingsService>().Refresh();
            var code = ApiHost.Unique("code");

            // ApplyCode needs credentials. With them, the licence server's refusal comes back as
            // InternalServerError whose description contains "licence refused".
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/v1/Licenses/ApplyCode?code=" + code)).Status);
            var apply = await Call(HttpMethod.Get, "/api/v1/Licenses/ApplyCode?code=" + code, me);
            Assert.Equal(HttpStatusCode.InternalServerError, apply.Status);
            Assert.Contains("licence refused", (string)apply.Body["Description"]);
            // CheckCode needs no credentials and reports the same refusal.
            Assert.Contains("licence refused", (string)(await Call(HttpMethod.Get, "/api/v1/Licenses/CheckCode?code=" + code)).Body["Description"]);
            var activate = await Call(HttpMethod.Post, "/api/v1/Licenses/Activate", me, new { machineID = ApiHost.Unique("machine"), productType = "desktop" });
            // The activation failure's description names the licence server's activation path.
            Assert.Contains("/app/licenses/activate", (string)activate.Body["Description"]);

            // An unknown key checked without credentials gives NotFound, and the user has no
            // licences.
            var check = await Call(HttpMethod.Get, $"/api/v1/Licenses/Check?key={code}&machineId=m1");
            Assert.Equal(HttpStatusCode.NotFound, check.Status);
            Assert.Equal(0, (int)(await Call(HttpMethod.Get, "/api/v1/Licenses", me)).Body["Total"]);
        }
        finally
        {
            // Puts the setting back as it was and stops the licence server even if an assertion
            // failed.
            db.Execute(@"DELETE FROM public.""MessageSettings"" WHERE ""Key""='space.license.url'");
            foreach (var row in before)
                db.Execute(@"INSERT INTO public.""MessageSettings"" (""Key"",""Value"",""Lang"") VALUES (:Key,:Value,:Lang)", new { row.Key, row.Value, row.Lang });
            _host.Get<IMessageSettingsService>().Refresh();
            await server.StopAsync();
        }
    }

    [Fact]
    public async Task Payment_history_and_details_of_another_customer_are_refused()
    {
        var (user, password, tenant) = NewTenant();
        var me = (user, password);
        var other = NewTenant();
        // All three routes refuse another customer's tenant with Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/Payment/History?userId=" + other.Tenant.Id, me)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/Payment/getPaymentDetails?userId=" + other.Tenant.Id, me)).Status);
        var values = new[] { new { Key = "INN", Value = "7701234567" } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Post, "/api/Payment/setPaymentDetails", me, new { UserId = other.Tenant.Id, Values = values })).Status);
    }

    [Fact]
    public async Task Payment_history_and_details_are_refused_to_a_caller_not_signed_in()
    {
        var (user, password, tenant) = NewTenant();
        var values = new[] { new { Key = "INN", Value = "7701234567" } };
        // The owner stores details first, so the anonymous change below has something to
        // overwrite.
        Assert.Equal("true", (string)(await Call(HttpMethod.Post, "/api/Payment/setPaymentDetails", (user, password), new { UserId = tenant.Id, Values = values })).Body);

        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/Payment/getPaymentDetails?userId=" + tenant.Id)).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/Payment/History?userId=" + tenant.Id)).Status);
        var changed = new[] { new { Key = "INN", Value = "0000000000" } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Post, "/api/Payment/setPaymentDetails", null, new { UserId = tenant.Id, Values = changed })).Status);
        // The service still returns the value the owner stored, so the refused anonymous post
        // changed nothing.
        Assert.Equal("7701234567", _host.Get<IPaymentService>().GetPaymentDetails(tenant.Id).Values.Single().Value);
    }
}
