/*
 * Exercises administrative mail services against the shared mail host: address books, mail domains
 * and server integration, customer notices with password-reset links, and event reminders and user
 * notifications. Each test makes fresh users, and the names of addresses, domains and reminders
 * are built with MailHost.Unique. Messages the services publish are read back from the host's bus
 * by exchange name, to check what was sent and to whom.
 */
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Notifications;
using TORTELIO.Storage.Server.Dal.Addresses;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;
using TORTELIO.Storage.Server.Services.Emails;
using TORTELIO.Storage.Server.Services.Events;
using TORTELIO.Storage.Server.Services.Events.Entities;
using TORTELIO.Storage.Server.Services.Impl.Events;
using TORTELIO.Storage.Server.Services.Impl.Notifications;
using TORTELIO.Storage.Server.Services.Messages;
using TORTELIO.Storage.Server.Services.Settings;
using TORTELIO.Storage.Server.Services.Settings.Entities;
using Calendar = TORTELIO.Storage.Server.Contracts.Entities.Calendar.Calendar;

namespace TORTELIO.Storage.Services.Mail.Tests;

[Collection("mail")]
public sealed class MailAdminTests
{
    readonly MailHost _host;

    public MailAdminTests(MailHost host)
    {
        _host = host;
    }

    [Fact]
    public void Address_book_keeps_the_users_contacts_and_refuses_others()
    {
        var user = _host.NewUser();
        var books = _host.Get<IAddressBookService>();
        var email = MailHost.Unique("vera") + "@mail.test";
        // Saving a link by contact details files it in the user's main address book. At this point
        // that is the only book the user has, as the Single below shows.
        var link = books.SaveLink(new UserAddressBookLink { Contact = new ContactDetails { Email = email, FullName = "Vera Smirnova" } }, user);
        // The string overload takes formatted address lines. Saving the same address again does
        // not add a second link for it, as the single match below shows.
        books.SaveLink(new List<string> { $"\"Vera Smirnova\" <{email}>", "not an address" }, user);
        var main = Assert.Single(books.GetUserAddressBooks(user));
        Assert.Equal(UserAddressBookType.Main, main.Type);
        var found = Assert.Single(books.GetLinks(new AddressBookRequestData { User = user, Like = email }));
        Assert.Equal((link.Id, main.Id, "Vera Smirnova"), (found.Id, found.AddressBookId, found.Name));
        // SearchContact finds the same contact by email alone.
        Assert.Equal(link.ContactId, books.SearchContact(new ContactDetails { Email = email }).Id);

        // Moving the link to a second book changes the AddressBookId stored for it.
        var work = books.Save(new UserAddressBook { Name = "Work" }, user);
        Assert.True(books.MoveLink(work.Id, link.Id, user));
        Assert.Equal(work.Id, books.GetLinkById(link.Id).AddressBookId);
        var stranger = _host.NewUser();
        // A user who doesn't own the link is refused with AccessDenied. Once the owner deletes it,
        // filtering by the Work book finds nothing.
        Assert.Equal(ApiStatusCode.AccessDenied, Assert.Throws<ApiException>(() => books.DeleteLink(link.Id, stranger)).Code);
        Assert.True(books.DeleteLink(link.Id, user));
        Assert.Empty(books.GetLinks(new AddressBookRequestData { User = user, Like = email, Ids = new[] { work.Id } }));
        Assert.True(books.Delete(work.Id, user));
    }

    [Fact]
    public void Domains_link_to_a_server_once_and_its_integration_needs_ssh_access()
    {
        var user = _host.NewUser();
        var server = _host.NewServer(user.CustomerId);
        var domains = _host.Get<IEmailDomainsService>();
        var integration = _host.Get<IEmailServerIntegrationService>();
        var domain = MailHost.Unique("d") + ".test";

        // An unknown domain checks as None and returns, through the out parameter, the record
        // value to set up. Once the domain is added, the same check reports Exists.
        Assert.Equal(CheckDomainStatus.None, domains.LinkDomain(domain, false, (int)server.Id, out var record));
        Assert.Equal("127.0.0.1", record);
        var added = domains.AddDomain(domain, user.CustomerId, (int)server.Id);
        Assert.Equal(CheckDomainStatus.Exists, domains.LinkDomain(domain, false, (int)server.Id, out _));
        Assert.Equal(domain, Assert.Single(domains.GetEmailDomains(server.Id, user.CustomerId)).Domain);
        var records = domains.GetEmailDomain(added.Id, false).JsonObject.Records;
        // A stored domain carries exactly an MX and then an SPF record, in that order.
        Assert.Equal(new[] { DNSRecord.MX, DNSRecord.SPF }, records.Select(x => x.Record));
        domains.DeleteEmailDomain(added.Id);
        // After deletion the lookup returns null rather than throwing.
        Assert.Null(domains.GetEmailDomain(added.Id, false));

        // A new server has no SSH settings, so its integration is not set up. An address with a
        // space and '!' in its local part is rejected as Invalid.
        Assert.False(integration.IsSshIntegrationSetup(server));
        Assert.Equal(EmailExistsStatus.Invalid, integration.CheckEmailExists(new UserEmail { Email = "not allowed!@mail.test", EmailServer = server }));
        // For this new customer, CheckEmailByServer reports None for the host's known mailbox.
        Assert.Equal(EmailExistsStatus.None, _host.Get<IEmailService>().CheckEmailByServer(MailHost.Mailbox, user.CustomerId));
        // SSH settings serialised into the server's Json property, with no save call, are enough
        // for the integration to count as set up.
        server.Json = JsonConvert.SerializeObject(new EmailServerIntegrationSettings { Ssh = new SshEmailServerIntegrationSettings { Server = "127.0.0.1", User = "root", Password = "secret" } });
        Assert.True(integration.IsSshIntegrationSetup(server));
        // Saving a new mailbox for the user is still refused with NotAcceptable.
        Assert.Equal(ApiStatusCode.NotAcceptable, Assert.Throws<ApiException>(() => _host.Get<IEmailService>().Save(new UserEmail { Email = MailHost.Unique("new") + "@mail.test", Password = "Secret#12345" }, user)).Code);
    }

    [Fact]
    public void Customer_notices_go_from_its_send_user_and_reset_links_carry_a_code()
    {
        // The sender's one mailbox becomes the customer's SMTP account below. The second user
        // shares the sender's customer.
        var sender = _host.NewMailUser();
        var user = _host.NewUser(sender.CustomerId);
        var notify = _host.Get<IEmailNotifyService>();
        // Without an Smtp entry in the customer settings, the customer has no email settings.
        Assert.False(notify.HasEmailSettings(sender.CustomerId));

        var settings = _host.Get<ICustomerSettingsService>();
        var stored = settings.Get(sender.CustomerId);
        // Points the customer's SMTP settings at the sender's only mailbox. After that,
        // GetSendUser for the customer resolves to the sender.
        stored.Smtp = new EmailSettingsModel { EmailId = _host.Get<IEmailService>().GetUserEmails(sender).Single().Id };
        settings.Save(sender.CustomerId, stored);
        Assert.True(notify.HasEmailSettings(sender.CustomerId));
        Assert.Equal(sender.Id, notify.GetSendUser(user.CustomerId).Id);

        var extra = MailHost.Unique("extra") + "@mail.test";
        // The reset link contains a code and is returned again for the same user. It is mailed in
        // the HTML body to the extra address, and a mail with the fixed subject goes to the user's
        // own address.
        var url = notify.ResetPasswordByUser(user, extra);
        Assert.Contains("code=", url);
        Assert.Equal(url, notify.GetResetPasswordByUserLink(user));
        var mails = _host.Get<ISingleRmqBus>().GetMessageExchange<SendEmailMessage>(nameof(SendEmailMessage));
        Assert.Contains(mails, x => x.ToEmail == extra && x.HtmlBody.Contains(url));
        Assert.Contains(mails, x => x.ToEmail == user.Email && x.Subject == "Сброс пароля");
        // A user who never asked for a reset has no link.
        Assert.Null(notify.GetResetPasswordByUserLink(_host.NewUser()));
    }

    [Fact]
    public void Due_event_reminders_go_to_the_bus_once_and_user_notices_are_read()
    {
        var user = _host.NewUser();
        var calendars = _host.Get<ICalendarService>();
        // Its result is discarded; the main calendar is looked up only after this call.
        calendars.GetCalendars(user);
        // The event starts in 30 minutes, so a one-hour reminder dated 60 minutes before the start
        // is already 30 minutes overdue when sending runs.
        var start = DateTime.UtcNow.AddMinutes(30);
        var saved = _host.Get<IEventService>().Save(new SaveEventRequest
        {
            Event = new EventDataModel { CalendarId = calendars.GetMain(user).Id, Name = "Call", StartDate = start, EndDate = start.AddHours(1) }.MapEvent(user.Id),
            User = user
        });
        var notifications = _host.Get<INotificationService>();
        var hash = MailHost.Unique("reminder");
        notifications.AddEventNotifications(new List<EventNotification>
        {
            new EventNotification { EntityId = saved.Id, EntityType = EntityTypes.Events, Hash = hash, Key = "Email.OneHour", Date = start.AddMinutes(-60) }
        });

        // Sending takes the reminder out of the list with status None. It publishes exactly one
        // message carrying its hash, addressed to the event's owner and naming the event.
        notifications.SendEventNotifications();
        Assert.DoesNotContain(_host.Get<IEventNotificationRepository>().GetNotifications(EventNotificationStatus.None), x => x.Hash == hash);
        var sent = Assert.Single(_host.Get<ISingleRmqBus>().GetMessageExchange<SendEventNotificationMessage>(nameof(SendEventNotificationMessage)),
            x => x.Events.Any(e => e.Hash == hash));
        Assert.Equal((user.Id, saved.Id), (sent.User.Id, sent.Events.Single().EntityId));

        var repository = _host.Get<INotificationRepository>();
        // A notice saved as Arrived and linked to the user comes back from Get as Scheduled.
        // Marking it read turns it to Archived.
        var items = repository.Save(new List<NotificationInfo>
        {
            new NotificationInfo { Title = "Maintenance", Text = "Tonight", Type = NotificationType.Information, CustomerId = user.CustomerId, State = NotificationState.Arrived }
        });
        repository.Link(items, new List<long> { user.Id });
        var notice = Assert.Single(notifications.Get(user), x => x.Id == items[0].Id);
        Assert.Equal(("Maintenance", NotificationState.Scheduled), (notice.Title, notice.State));
        // Filtering by the Information type still returns the notice.
        Assert.Single(notifications.Get(user, NotificationType.Information), x => x.Id == notice.Id);
        notifications.MarkAsRead(notice.Id, user);
        Assert.Equal(NotificationState.Archived, notifications.Get(user).Single(x => x.Id == notice.Id).State);
    }
}
