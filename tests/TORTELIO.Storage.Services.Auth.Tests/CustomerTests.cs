/*
 * Tests the customer tree and its administration rights, the roles and default settings a new
 * customer gets, and how settings are split between customers, users and devices. Each test builds
 * its own customers and users through AuthHost and checks the results through the same services,
 * with no direct database access. Customer ids, titles and logins are unique per test, so counts
 * and single-item assertions are not disturbed by other tests' rows.
 */
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Customers;
using TORTELIO.Storage.Server.Services.Customers.Entities;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;

namespace TORTELIO.Storage.Services.Auth.Tests;

[Collection("auth")]
public sealed class CustomerTests
{
    readonly AuthHost _host;
    readonly ICustomersService _customers;

    public CustomerTests(AuthHost host)
    {
        _host = host;
        _customers = host.Get<ICustomersService>();
    }

    [Fact]
    public void Admin_of_a_customer_administers_its_subtree_only()
    {
        var parent = _host.NewCustomer();
        var child = _host.NewCustomer(parent.Id);
        var sibling = _host.NewCustomer();
        // The parent's administrator is the subject of the checks. The child sits under the
        // parent, and the sibling is unrelated.
        var admin = _host.Admin(parent.Id);

        Assert.True(_customers.IsAdmin(admin.Roles, child.Id));
        Assert.False(_customers.IsAdmin(admin.Roles, sibling.Id));
        // Rights reach down to the child but not across to the sibling, and a null customer id
        // gives no rights.
        Assert.False(_customers.IsAdmin(admin.Roles, (int?)null));
        // The customers the admin may manage are exactly the parent and the child. Both sides are
        // sorted so that order doesn't matter.
        Assert.Equal(new[] { parent.Id, child.Id }.OrderBy(x => x), _customers.SuccessCustomers(admin.Roles).OrderBy(x => x));
        Assert.Equal(parent.Id, _customers.GetRootCustomer(child.Id).Id);

        // Filtered to the admin's customers and queried by the child's unique title, the list
        // holds the child alone, and the total count is 1.
        var listed = _customers.List(new GetCustomerListRequest { CustomersFilter = _customers.SuccessCustomers(admin.Roles).ToList(), Query = child.Title, Count = 10 }, out var count);
        Assert.Equal((1, child.Id), (count, Assert.Single(listed).Id));
        // The tree shows one root, the parent, whose only child is the child customer.
        var tree = Assert.Single(_customers.TreeList(admin, null));
        Assert.Equal((parent.Id, child.Id), (tree.Id, Assert.Single(tree.Children).Id));

        var user = _host.NewUser(child.Id).User;
        // Rights over a customer carry over to its users, including the right to delete them. The
        // admin of an unrelated customer has no access.
        Assert.True(_customers.HasAccess(admin, user.Id));
        Assert.True(_customers.HasAccessUserDelete(admin, user.Id));
        Assert.False(_customers.HasAccess(_host.Admin(sibling.Id), user.Id));
    }

    [Fact]
    public void New_customer_gets_its_roles_and_default_settings_and_users_join_its_user_role()
    {
        var customer = _host.NewCustomer();

        var settings = _host.Get<ICustomerSettingsService>().Get(customer.Id);
        // Defaults for a new customer: passwords of at least 8 characters, with LDAP and IP
        // filtering switched off.
        Assert.Equal((8, false, false), (settings.PasswordSecurity.MinLength, settings.Ldap.Enabled, settings.UserIp.Enabled));
        var roles = _host.Get<IRoleService>().GetByCustomer(new List<int> { customer.Id }).Select(x => x.Type).OrderBy(x => x);
        // A new customer gets exactly these two role types, compared in enum order.
        Assert.Equal(new[] { RoleType.Admin, RoleType.IntraNetUsers }, roles);

        var (user, _) = _host.NewUser(customer.Id);
        // A user added by an admin joins the customer's IntraNetUsers role.
        Assert.Contains(user.Roles, x => x.Type == RoleType.IntraNetUsers && x.CustomerId == customer.Id);
        // Adding the same login again is refused with Conflict.
        var duplicate = Assert.Throws<ApiException>(() => _host.Get<IRegistrationService>().AddUserByAdmin(
            new AddAdminUserRequest { CustomerId = customer.Id, SkipAddCustomerIfNotExists = true, Login = user.Login }));
        Assert.Equal(ApiStatusCode.Conflict, duplicate.Code);
    }

    [Fact]
    public void Settings_of_customers_users_and_devices_are_kept_apart()
    {
        var customerSettings = _host.Get<ICustomerSettingsService>();
        var customer = _host.NewCustomer();
        var stored = customerSettings.Get(customer.Id);
        stored.PassEnterCount = new PassEnterCountModel { Enabled = true, Count = 3 };
        customerSettings.Save(customer.Id, stored);
        // The saved count of 3 is read back through GetAll, which lists settings together with
        // their customers.
        Assert.Equal(3, customerSettings.GetAll().Single(x => x.Customer.Id == customer.Id).Settings.PassEnterCount.Count);
        // A negative id matches no customer, yet Get still returns defaults, including the LDAP
        // login mapping samaccountname.
        var unknown = customerSettings.Get(-customer.Id);
        Assert.Equal((false, "samaccountname"), (unknown.Ldap.Enabled, unknown.Ldap.Mapping.Login));

        var userSettings = _host.Get<IUserSettingsService>();
        var (user, _) = _host.NewUser(customer.Id);
        // Two devices of the same user let the test tell user-wide settings from device settings.
        var phone = _host.Get<IDeviceRepository>().Save(new Device { UserId = user.Id, DeviceUid = Guid.NewGuid().ToString(), Status = DeviceStatus.Active });
        var web = _host.Get<IDeviceRepository>().Save(new Device { UserId = user.Id, DeviceUid = Guid.NewGuid().ToString(), Status = DeviceStatus.Active });
        var settings = userSettings.Get(user, phone);
        settings.Timezone = new UserTimezone { Id = 7 };
        // default is the zero value of the notification enum, so the list holds one item.
        settings.DeviceSettings = new DeviceSettingData { PushNotifications = new List<TORTELIO.Storage.Server.Contracts.Notifications.NotificationType> { default } };
        userSettings.Save(user, phone, settings);

        Assert.Single(userSettings.Get(user, phone).DeviceSettings.PushNotifications);
        var onWeb = userSettings.Get(user, web);
        // The timezone saved through the phone is seen on the other device, so it belongs to the
        // user.
        Assert.Equal(7, onWeb.Timezone.Id);
        // Push notifications saved for the phone are absent on the other device, so they belong to
        // the device.
        Assert.Null(onWeb.DeviceSettings.PushNotifications);

        var modules = _host.Get<IModuleUrlDataService>().GetModuleUrls("ru", user).ToList();
        // The test expects six module entries for language ru, none of them open to a newly added
        // user.
        Assert.Equal(6, modules.Count);
        Assert.All(modules, x => Assert.False(x.HasAccess));
    }
}
