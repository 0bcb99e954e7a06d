/*
 * Tests the PostgreSQL repositories for customers, roles, users, devices, access tokens, avatars
 * and contacts. StoredRoles gives UserRepository the role service it needs and answers only
 * GetByUser, which it passes on to a RoleRepository. The main test runs as one chain: a customer,
 * then its roles, then a user linked to a role, then the user's device and tokens, and finally the
 * user's deletion. Each of the other tests sets up its own entities and checks one rule: filtering
 * roles by user count, a new customer's realm, the newest avatar per entity, and contact merging.
 */
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Dal.Postgre.Impl.Avatars;
using TORTELIO.Storage.Dal.Postgre.Impl.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Users;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Dal.Tests;

public class UsersTests
{
    /// <summary>
    /// The roles part of the role service the user repository asks for: the user's roles as the
    /// role repository stores them.
    /// </summary>
    private sealed class StoredRoles : IRoleService
    {
        /// <summary>
        /// The role repository that every GetByUser call is passed to.
        /// </summary>
        private readonly IRoleRepository _roles;
        public StoredRoles(IRoleRepository roles) => _roles = roles;
        /// <summary>
        /// The noCache flag is ignored, since each call reads the repository directly.
        /// </summary>
        public IEnumerable<Role> GetByUser(User user, bool noCache = false) => _roles.GetByUser(user);
        /// <summary>
        /// Every other member throws NotSupportedException, so the test fails at once if the user
        /// repository calls one of them.
        /// </summary>
        public List<long> GetUserIds(long roleId) => throw new NotSupportedException();
        public IEnumerable<Role> Get(int customerId, RoleType type) => throw new NotSupportedException();
        public void Delete(long id) => throw new NotSupportedException();
        public void DeleteByCustomer(int customerId) => throw new NotSupportedException();
        public void Update(Role role) => throw new NotSupportedException();
        public void Update(IEnumerable<Role> role) => throw new NotSupportedException();
        public Role Add(Role role) => throw new NotSupportedException();
        public IEnumerable<Role> Add(IEnumerable<Role> role) => throw new NotSupportedException();
        public Role GetRole(long roleId) => throw new NotSupportedException();
        public IEnumerable<CounterContainer<Role>> GetPagedWithUsersCount(GetRolesRequest request, out int count) => throw new NotSupportedException();
        public int GetCount(IEnumerable<int> customerIds, string query, IEnumerable<RoleType> roleTypes) => throw new NotSupportedException();
        public IEnumerable<CounterContainer<RoleType>> GetRoleTypes(IEnumerable<int> customerIds) => throw new NotSupportedException();
        public IEnumerable<Role> GetByCustomer(List<int> customerIds, string like = null) => throw new NotSupportedException();
        public IEnumerable<Role> UpdateRoles(IEnumerable<long> roles, User user, User executer) => throw new NotSupportedException();
        public IEnumerable<CounterContainer<int>> GetCountByCustomers(IEnumerable<int> customerIds) => throw new NotSupportedException();
        public IEnumerable<CounterContainer<RoleType>> GetCountByRoleType(IEnumerable<int> customerIds) => throw new NotSupportedException();
        public IEnumerable<Role> GetChildren(long id) => throw new NotSupportedException();
        public void ChangeUserCustomerRoles(User user, int customerId) => throw new NotSupportedException();
        public void ResetUserCache(long userId) => throw new NotSupportedException();
    }

    [Fact]
    public void CustomerUserRolesDeviceAndTokensAreStoredAndFoundAgain()
    {
        var customers = new CustomerRepository(Storage.Connections);
        // Add returns the customer with its Id set, which Get then reads back.
        var customer = customers.Add(new Customer { Title = Storage.Unique("customer"), Company = Storage.Unique("company") });
        Assert.Equal(customer.Title, customers.Get(customer.Id).Title);

        var roles = new RoleRepository(Storage.Connections);
        // The editors role is linked to the user below, while the role of type All is linked to no
        // one.
        var role = roles.Save(new Role { Name = "editors", Type = RoleType.User, CustomerId = customer.Id });
        var everyone = roles.Save(new Role { Name = "everyone", Type = RoleType.All, CustomerId = customer.Id });

        var users = new UserRepository(Storage.Connections, new StoredRoles(roles));
        var login = Storage.Unique("login");
        var user = new User { Login = login, Name = "Ann", CustomerId = customer.Id, Status = UserStatus.Active };
        users.Add(user);
        // The link is added twice, yet the role list read below holds the role only once.
        roles.AddUserRole(user.Id, role.Id);
        roles.AddUserRole(user.Id, role.Id);

        // The linked role once, then every role of type All of the user's customer.
        var found = users.Get(login);
        Assert.Equal(user.Id, found.Id);
        Assert.Equal(new[] { role.Id, everyone.Id }, found.Roles.Select(x => x.Id));

        // A second user with the same login is not stored; Add hands back the first user's id.
        var twin = new User { Login = login, Name = "Bob", CustomerId = customer.Id };
        users.Add(twin);
        // Add writes the existing user's id into the twin.
        Assert.Equal(user.Id, twin.Id);

        var devices = new DeviceRepository(Storage.Connections);
        var device = devices.Save(new Device { UserId = user.Id, DeviceUid = Storage.Unique("device"), Status = DeviceStatus.Active, Type = DeviceType.Web });
        // Block takes long ids, hence the cast of device.Id.
        devices.Block(new[] { (long)device.Id });
        // A blocked device can still be found by its uid and user, now with LockedByUser status.
        Assert.Equal(DeviceStatus.LockedByUser, devices.Get(device.DeviceUid, user.Id).Status);

        var tokens = new AccessTokenRepository(Storage.Connections);
        var active = new AccessToken { UserId = user.Id, Status = AccessTokenStatus.Active, Token = Storage.Unique("t"), RefreshToken = Storage.Unique("r"), ExpiredAt = DateTime.UtcNow.AddHours(1) };
        // Add returns the new id as a nullable value, which is copied into the token.
        active.Id = tokens.Add(active).Value;
        // The disabled token has no refresh token and expires now.
        var disabled = new AccessToken { UserId = user.Id, Status = AccessTokenStatus.Disabled, Token = Storage.Unique("t"), ExpiredAt = DateTime.UtcNow };
        tokens.Add(disabled);
        // The active token can be found by its refresh token.
        Assert.Equal(active.Token, tokens.GetByRefreshToken(active.RefreshToken).Token);
        // Deleting the user's tokens removes the active ones only.
        tokens.Delete(user.Id);
        // The removed active token is no longer found by its token string, while the disabled one
        // still is.
        Assert.Null(tokens.Get(active.Token));
        Assert.NotNull(tokens.Get(disabled.Token));

        // A deleted user keeps its row but is no longer found by login.
        users.Delete(user.Id);
        // Get by login returns null for the deleted user, while Get by id still returns it with
        // Deleted status.
        Assert.Null(users.Get(login));
        Assert.Equal(UserStatus.Deleted, users.Get(user.Id).Status);
    }

    [Fact]
    public void RolesAreFilteredByALowerUserCountAlone()
    {
        var customer = new CustomerRepository(Storage.Connections).Add(new Customer { Title = Storage.Unique("customer"), Company = Storage.Unique("company") });
        var roles = new RoleRepository(Storage.Connections);
        var team = roles.Save(new Role { Name = "team", Type = RoleType.User, CustomerId = customer.Id });
        var single = roles.Save(new Role { Name = "single", Type = RoleType.User, CustomerId = customer.Id });
        var users = new UserRepository(Storage.Connections, new StoredRoles(roles));
        foreach (var name in new[] { "Ann", "Bob" })
        {
            var user = new User { Login = Storage.Unique("login"), Name = name, CustomerId = customer.Id, Status = UserStatus.Active };
            users.Add(user);
            // The first user is linked to both roles and the second only to team, so team has two
            // users and single has one.
            roles.AddUserRole(user.Id, name == "Ann" ? new[] { team.Id, single.Id } : new[] { team.Id });
        }

        // Roles with more than one user, no upper bound given.
        var options = new RoleListOptionsExtended { CustomerIds = new List<int> { customer.Id }, FromRange = 1 };
        // With FromRange 1, team (2 users) passes and single (1 user) is left out.
        Assert.Equal(new[] { team.Id }, roles.GetRoleInfo(options).Select(x => x.Id));
        // The count query applies the same filter and gives 1.
        Assert.Equal(1, roles.GetRoleInfoCount(options));
    }

    [Fact]
    public void TopLevelCustomerKeepsItsNewRealm()
    {
        var customers = new CustomerRepository(Storage.Connections);
        // The customer has only a Title and no parent.
        var customer = customers.Add(new Customer { Title = Storage.Unique("realm") });
        // Add writes a RealmId back onto the customer, and Get returns the same value.
        Assert.NotNull(customer.RealmId);
        Assert.Equal(customer.RealmId, customers.Get(customer.Id).RealmId);
    }

    [Fact]
    public void AvatarsOfSeveralEntitiesAreFoundNewestEach()
    {
        var avatars = new AvatarsRepository(Storage.Connections);
        var (first, second) = (Storage.NewId(), Storage.NewId());
        // Stores one avatar record, links it to the entity and returns the avatar's id.
        long Avatar(long entityId)
        {
            var id = avatars.Add(new AvatarsData { FileName = "a.png", MimeType = "image/png", Type = AvatarType.User });
            avatars.AddRelation(new AvatarsDataRelation { AvatarId = id, EntityId = entityId, Type = AvatarType.User });
            return id;
        }
        // This first avatar for the first entity is the older one, so it must not be the one
        // returned.
        Avatar(first);
        var newest = Avatar(first);
        var other = Avatar(second);

        // Both sides are ordered by entity id, so the comparison does not depend on the order
        // GetEntities returns.
        var found = avatars.GetEntities(new[] { first, second }, AvatarType.User).OrderBy(x => x.ContactId).ToList();
        // Each entity yields a single pair: its id and the id of its newest avatar.
        Assert.Equal(new[] { (first, newest), (second, other) }.OrderBy(x => x.Item1), found.Select(x => (x.ContactId, x.Id)));
    }

    [Fact]
    public void MergingAContactWithoutPhoneKeepsThePhoneOfTheKeptOne()
    {
        var contacts = new ContactRepository(Storage.Connections);
        var kept = new Contact { FirstName = "Ann", PhoneNumber = "+79001234567" };
        var merged = new Contact { FirstName = "Ann" };
        // Both contacts are saved in one batch, and each gets its Id written back.
        contacts.Save(new List<Contact> { kept, merged });
        // The phone is read back as stored, and the later comparison uses this stored value rather
        // than the input text.
        var phone = contacts.Get(kept.Id).PhoneNumber;
        Assert.NotNull(phone);

        // Union merges the second contact into the first; the first keeps its phone even though
        // the merged one has none.
        contacts.Union(kept.Id, merged.Id);
        Assert.Equal(phone, contacts.Get(kept.Id).PhoneNumber);
        // The merged contact can no longer be found.
        Assert.Null(contacts.Get(merged.Id));
    }
}
