using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Dal.Users;
using TORTELIO.Storage.Server.Services.UserQuotas;
using TORTELIO.Storage.Server.Services.Users;

namespace TORTELIO.Storage.Services.Auth.Tests;

[Collection("auth")]
public sealed class QuotaTests
{
    readonly AuthHost _host;
    readonly IUserQuotaService _quotas;

    public QuotaTests(AuthHost host)
    {
        _host = host;
        _quotas = host.Get<IUserQuotaService>();
    }

    [Fact]
    public void Users_fall_under_the_customer_quota_until_a_role_gives_them_another()
    {
        var customer = _host.NewCustomer();
        // Users with no role quota fall under this customer quota. A new user has used nothing.
        _quotas.SetCustomerQuota(customer, 1000);
        var (user, _) = _host.NewUser(customer.Id);
        Assert.Equal(1000, _quotas.GetCustomerQuota(customer).QuotaSize);
        var metrics = _quotas.GetUserMetrics(user.Id, customer.Id);
        Assert.Equal((1000L, 0L), (metrics.Quota.Size, metrics.Metrics.UsedMemory));

        var small = _quotas.Add(new UserQuota { Name = AuthHost.Unique("small"), Size = 500, CustomerId = customer.Id });
        var role = _host.Get<IRoleService>().Add(new Role { CustomerId = customer.Id, Type = RoleType.User, Name = "Staff" });
        _host.Get<IRoleRepository>().AddUserRole(user.Id, role.Id);

        // With false the role quota does not take effect, and the user stays on the customer
        // quota.
        _quotas.SetQuotaByRole(role, small, false);
        Assert.Equal(1000, _quotas.GetUserMetrics(user.Id, customer.Id).Quota.Size);
        _quotas.SetQuotaByRole(role, small, true);
        Assert.Equal(small.Id, _quotas.GetUserMetrics(user.Id, customer.Id).Quota.Id);

        // Two quotas: the one SetCustomerQuota made and "small".
        Assert.Equal(2, _quotas.Count(new[] { customer.Id }, null));
        var listed = Assert.Single(_quotas.List(new[] { customer.Id }, 10, 0, "small", true));
        // Count is the number of users under the quota.
        Assert.Equal((small.Id, 1), (listed.Entity.Id, listed.Count));

        _quotas.Delete(small.Id);
        // Deleting the role quota puts its users back on the customer quota.
        Assert.Equal(1000, _quotas.GetUserMetrics(user.Id, customer.Id).Quota.Size);
    }

    [Fact]
    public void Positions_are_replaced_per_user_and_listed_with_their_supervisors()
    {
        var positions = _host.Get<IUserPositionsService>();
        var customer = _host.NewCustomer();
        var (boss, _) = _host.NewUser(customer.Id);
        var (user, _) = _host.NewUser(customer.Id);

        positions.UpdatePositions(new[]
        {
            new UserPositionItem { Position = "Engineer", ParentUserId = boss.Id },
            new UserPositionItem { Position = "Auditor" }
        }, user.Id);
        var engineer = positions.GetPositions(new[] { user.Id })[user.Id].Single(x => x.Position == "Engineer");
        // UpdatePositions replaces the user's whole set, so passing only Engineer drops Auditor.
        positions.UpdatePositions(new[] { engineer }, user.Id);

        var held = Assert.Single(positions.GetPositions(new[] { user.Id })[user.Id]);
        Assert.Equal(("Engineer", boss.Id), (held.Position, held.ParentUserId));
        // "engin" matches "Engineer" regardless of case.
        Assert.Equal(1, positions.Count(new[] { customer.Id }, "engin"));
        var supervisor = Assert.Single(positions.SupervizorList(new[] { customer.Id }, 10, 0, null));
        // Count is the number of users naming this supervisor.
        Assert.Equal((boss.Id, 1), (supervisor.Id, supervisor.Count));
        Assert.Equal(0, positions.SupervizorListCount(new[] { customer.Id }, "nobody"));
    }
}
