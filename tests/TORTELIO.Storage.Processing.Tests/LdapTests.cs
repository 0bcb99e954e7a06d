/*
 * Exercises the LDAP import against a local directory server. People creates a unit of people over
 * an admin bind, and Settings builds the model that points at that unit. Some tests publish
 * GetUserByLdapMessage and read the users, contacts and sync schedule with Dapper. Others call the
 * provider service directly for mapping checks and single-user reads. Each unit name and uid gets
 * a suffix from Unique, so one test's people don't show up in another's.
 */
using System.DirectoryServices.Protocols;
using System.Net;
using Dapper;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.LDap;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// LDAP import from the slapd that setup.sh starts (127.0.0.1:3389): GetUserByLdapMessage, as the
/// API host's "start LDAP sync" publishes it, makes one ImportSigleUserMessage per directory user,
/// and that handler registers the user in the customer. Each test puts its own people in an
/// organizational unit of its own.
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class LdapTests(ProcessingHost host)
{
    /// <summary>
    /// This admin bind DN is used both by the tests to write into the directory and as the Login of
    /// the import settings.
    /// </summary>
    const string Admin = "cn=admin,dc=backend,dc=local";

    [Fact]
    public void DirectoryUsersAreRegisteredInTheCustomer()
    {
        // Two people are made in a fresh unit, and the returned uids are what the emails are
        // checked against.
        var (unit, uids) = People("Olga", "Pavel");
        // The new customer already holds the user that NewUser made. Only the directory users'
        // emails end in "@backend.local".
        var (customerId, _, _) = ProcessingHost.NewUser();

        host.Publish(new GetUserByLdapMessage { Customer = new Customer { Id = customerId }, Settings = Settings(unit, "backend") });

        using var db = ProcessingHost.Open();
        // The query goes through Wait with the expected count of 2, because the imports may not be
        // done when Publish returns.
        var emails = ProcessingHost.Wait(() => db.Query<string>(@"SELECT c.""Email"" FROM public.""Users"" u JOIN public.""Contacts"" c ON c.""Id""=u.""ContactId""
            WHERE u.""CustomerId""=:customerId AND c.""Email"" LIKE '%@backend.local' ORDER BY c.""Email""", new { customerId }).ToList(), x => x.Count == 2);
        Assert.Equal(uids.Select(x => x + "@backend.local").OrderBy(x => x), emails);
        // A successful sync stores a LastDate in the schedule for this customer.
        Assert.NotNull(db.QueryFirstOrDefault<DateTime?>(@"SELECT ""LastDate"" FROM public.""LdapSyncSchedule"" WHERE ""CustomerId""=:customerId", new { customerId }));
    }

    [Fact]
    public void WrongDirectoryPasswordImportsNobody()
    {
        var (unit, _) = People("Roman");
        var (customerId, _, _) = ProcessingHost.NewUser();

        host.Publish(new GetUserByLdapMessage { Customer = new Customer { Id = customerId }, Settings = Settings(unit, "wrong") });

        // A failed bind leaves nothing to wait for, so a fixed pause gives the handler time to
        // act.
        Thread.Sleep(2000);
        using var db = ProcessingHost.Open();
        // The single user is the one NewUser created, so no directory user was added.
        Assert.Equal(1, db.ExecuteScalar<int>(@"SELECT count(*) FROM public.""Users"" WHERE ""CustomerId""=:customerId", new { customerId }));
        // No LastDate is stored for this customer when the bind fails.
        Assert.Null(db.QueryFirstOrDefault<DateTime?>(@"SELECT ""LastDate"" FROM public.""LdapSyncSchedule"" WHERE ""CustomerId""=:customerId", new { customerId }));
    }

    /// <summary>
    /// setup.sh's people with the settings as the API host's settings route stores them (no UId
    /// mapping): its sync checks the mapping, then publishes. A database imports them once.
    /// </summary>
    [Fact]
    public void SetupPeopleImportWithTheSettingsOfTheRoute()
    {
        var settings = Settings("ou=people,dc=backend,dc=local", "backend");
        // This mapping sets PrincipalName and leaves UId unset, unlike the default that Settings
        // builds.
        settings.Mapping = new LdapFieldsMappingModel { Login = "uid", FirstName = "givenName", SecondName = "sn", Email = "mail", PrincipalName = "mail" };
        // CheckMapping runs before the publish; a later test shows it throws ApiException for a
        // unit with no users.
        host.Get<ILdapProviderAuthService>().CheckMapping(settings);

        host.Publish(new GetUserByLdapMessage { Customer = new Customer { Id = ProcessingHost.NewUser().CustomerId }, Settings = settings });

        using var db = ProcessingHost.Open();
        // The emails are not filtered by customer, so users imported in earlier runs count too.
        // The expected count of 3 relies on each person being imported only once.
        var ids = ProcessingHost.Wait(() => db.Query<string>(@"SELECT c.""ExternalId"" FROM public.""Users"" u JOIN public.""Contacts"" c ON c.""Id""=u.""ContactId""
            WHERE c.""Email"" IN ('anna@backend.local','boris@backend.local','vera@backend.local') ORDER BY 1").ToList(), x => x.Count == 3);
        // The ExternalIds of the three people are compared in sorted order.
        Assert.Equal(new[] { "10001", "10002", "10003" }, ids);
    }

    [Fact]
    public void MappingCheckRefusesADirectoryWithoutUsers()
    {
        // Passing no names gives an empty unit, so the mapping check finds no users.
        var (unit, _) = People();

        Assert.Throws<ApiException>(() => host.Get<ILdapProviderAuthService>().CheckMapping(Settings(unit, "backend")));
    }

    [Fact]
    public void EqualityRuleOfTheMappingBlocksTheMatchingUser()
    {
        var (unit, uids) = People("Gleb");
        using (var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 3389)) { AuthType = AuthType.Basic })
        {
            ldap.SessionOptions.ProtocolVersion = 3;
            ldap.Bind(new NetworkCredential(Admin, "backend"));
            // Adds employeeType "disabled" to this one person only, so the rule below matches only
            // that user.
            ldap.SendRequest(new ModifyRequest($"uid={uids[0]},{unit}", DirectoryAttributeOperation.Add, "employeeType", "disabled"));
        }
        var settings = Settings(unit, "backend");
        // IsDeleted holds an equality rule written as attribute name, "==", value.
        settings.Mapping.IsDeleted = "employeeType==disabled";

        // GetUser reads the person by uid, and the matching rule marks the returned user as
        // blocked.
        Assert.True(host.Get<ILdapProviderAuthService>().GetUser(settings, 1, uids[0]).User.IsBlocked);
    }

    /// <summary>
    /// The password is a parameter so a test can pass a wrong one. UserFilter picks every
    /// inetOrgPerson under the DN, and both UId and Login map to uid.
    /// </summary>
    static LdapSettingsModel Settings(string dn, string password) => new()
    {
        Enabled = true,
        Server = "127.0.0.1",
        Port = 3389,
        DN = dn,
        Login = Admin,
        Password = password,
        UserFilter = "(objectClass=inetOrgPerson)",
        Mapping = new LdapFieldsMappingModel { UId = "uid", Login = "uid", FirstName = "givenName", SecondName = "sn", Email = "mail" }
    };

    /// <summary>A new organizational unit with one person per first name; their uids are unique.</summary>
    static (string Unit, string[] Uids) People(params string[] names)
    {
        // The unit name takes a suffix from Unique, so each call gets a new unit.
        var unit = $"ou={ProcessingHost.Unique("import")},dc=backend,dc=local";
        using var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 3389)) { AuthType = AuthType.Basic };
        ldap.SessionOptions.ProtocolVersion = 3;
        ldap.Bind(new NetworkCredential(Admin, "backend"));
        ldap.SendRequest(new AddRequest(unit, "organizationalUnit"));
        // The uids are the lowercased names with a suffix from Unique.
        var uids = names.Select(x => ProcessingHost.Unique(x.ToLowerInvariant())).ToArray();
        for (var i = 0; i < names.Length; i++)
            ldap.SendRequest(new AddRequest($"uid={uids[i]},{unit}", new DirectoryAttribute("objectClass", "inetOrgPerson"),
                new DirectoryAttribute("uid", uids[i]), new DirectoryAttribute("cn", names[i] + " Test"), new DirectoryAttribute("givenName", names[i]),
                new DirectoryAttribute("sn", "Test"), new DirectoryAttribute("mail", uids[i] + "@backend.local")));
        // Each person's mail is the uid plus "@backend.local", which the email checks rely on.
        return (unit, uids);
    }
}
