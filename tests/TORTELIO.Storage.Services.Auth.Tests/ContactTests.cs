/*
 * Covers reading contact ids from a message setting, hiding contact profiles from viewers without
 * a relation, and licence checks against a local licence server. The first test writes its setting
 * row directly and reads it back through the contact manager. The second calls the access service
 * with in-memory data, and the third gives the licence service a proxied settings source.
 */
using System.Reflection;
using Dapper;
using LicenseServer;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Services.Contacts;
using TORTELIO.Storage.Server.Services.Impl;

namespace TORTELIO.Storage.Services.Auth.Tests;

[Collection("auth")]
public sealed class ContactTests
{
    readonly AuthHost _host;

    public ContactTests(AuthHost host)
    {
        _host = host;
    }

    [Fact]
    public void Contact_ids_come_from_their_message_setting()
    {
        var contacts = _host.Get<IContactManager>();
        var key = AuthHost.Unique("contacts");
        using (var db = _host.Db())
            db.Execute(@"INSERT INTO public.""MessageSettings"" (""Key"",""Value"",""Lang"") VALUES (:key,'5, 7;7 x',NULL)", new { key });

        Assert.Equal(new long[] { 5, 7 }, contacts.GetContactIdsFromSettings(key));
        // A missing key throws by default; passing false returns an empty list instead.
        Assert.Throws<InvalidOperationException>(() => contacts.GetContactIdsFromSettings(key + "missing"));
        Assert.Empty(contacts.GetContactIdsFromSettings(key + "missing", false));
    }

    [Fact]
    public void Contacts_show_their_profile_only_to_themselves_and_approved_relations()
    {
        var access = _host.Get<IContactAccessService>();
        // The viewer's own contact is 10.
        var viewer = new User { Id = 1, ContactId = 10 };
        ShortContact Contact(long id, AccessTypes type) => new ShortContact { Id = id, AccessType = type, Position = "Engineer", Company = "Example" };
        var relations = new List<ChatUserRelation> { new ChatUserRelation { ContactId = 12, State = ChatUserRelationState.Approved } };
        var recommended = new List<ChatUserRecommendation> { new ChatUserRecommendation { ContactId = 14 } };

        var checkedContacts = access.CheckPermissions(new List<ShortContact>
        {
            Contact(10, AccessTypes.Hidden), Contact(11, AccessTypes.Hidden), Contact(12, AccessTypes.Hidden),
            Contact(13, AccessTypes.Public), Contact(14, AccessTypes.Private)
        }, relations, recommended, viewer);

        // In order: 10 is the viewer's own contact and is shown; 11 is Hidden with no relation and
        // is hidden; 12 is Hidden but has an approved relation and is shown; 13 is Public and is
        // shown; 14 is Private and is hidden even though it is recommended.
        Assert.Equal(new[] { false, true, false, false, true }, checkedContacts.Select(x => x.HiddenProfile));
        // The hidden contact 11 loses its company, while the hidden contact 14 keeps it.
        Assert.Null(checkedContacts[1].Company);
        Assert.Equal("Example", checkedContacts[4].Company);
    }

    [Fact]
    public void Licence_is_not_valid_while_the_licence_server_refuses()
    {
        // Starts a local licence server on a fixed loopback port, with logging cut down to
        // warnings.
        var server = LicenseServerApp.Create(new[] { "--urls", "http://127.0.0.1:5332", "--Logging:LogLevel:Default", "Warning" });
        server.StartAsync().GetAwaiter().GetResult();
        try
        {
            // The proxy answers every call on the settings interface with the server's address, so
            // the licence service reaches the local server whatever key it asks for.
            var settings = DispatchProxy.Create<IMessageSettingsService, LicenceUrl>();
            var licence = new LicenseService(settings);

            Assert.False(licence.IsValid());
            Assert.False(licence.IsAvailable(LicenseModules.Disk));
        }
        finally
        {
            // Stopping the server in finally frees the port even when an assertion fails.
            server.StopAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>The licence server address the installation is given (message setting space.license.url).</summary>
    public class LicenceUrl : DispatchProxy
    {
        /// <summary>
        /// DispatchProxy.Create needs a proxy type that is neither sealed nor abstract and has a
        /// parameterless constructor, so this class is public and not sealed.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => "http://127.0.0.1:5332";
    }
}
