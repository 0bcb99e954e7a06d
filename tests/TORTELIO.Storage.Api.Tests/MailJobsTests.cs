/*
 * Exercises the host's mail routes end to end against a local IMAP server and an SMTP sink. Most
 * tests first get a new customer administrator from Admin, and MailUser adds a mail server and
 * links the shared test mailbox. NewImapFolder and NewMessage seed messages directly over IMAP,
 * and Refresh pulls them into the host's store the way the processing host would, so a folder's
 * messages appear in the API only after Refresh. Sending is split the same way: the Send route
 * only files the message, and the test calls SendImap itself to deliver it to the sink.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmtpSink;
using TORTELIO.Storage.Server.Contracts.Emails;
using TORTELIO.Storage.Server.Contracts.Entities.Email;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Emails;
using TORTELIO.Storage.Server.Services.Emails;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The mail client through the host's routes: a customer administrator's mail server for the
/// domain mail.test on the dovecot that setup.sh starts (mailbox mailtest), the mailbox linked to
/// a user, its messages brought from IMAP as the processing host brings them, sending as the
/// processing host's handler sends, to the SMTP sink.
/// </summary>
[Collection("api")]
public sealed class MailJobsTests
{
    /// <summary>
    /// The one IMAP mailbox every test links and seeds. Folders created in it are named through
    /// ApiHost.Unique so tests do not collide.
    /// </summary>
    const string Mailbox = "mailtest@mail.test";
    const string MailboxPassword = "mailtest-secret";

    readonly ApiHost _host;

    public MailJobsTests(ApiHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Mailbox_links_with_its_own_password_only_kept_encrypted_and_brings_its_folders()
    {
        var (client, user) = Admin();
        await NewServer(client, user.CustomerId, 2525);

        // A wrong IMAP password must be refused before anything is linked.
        var wrong = await Post(client, "/api/v1/Email/SaveExistsUserEmail", new { email = Mailbox, password = "wrong-password" });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        var linked = await Json(await Post(client, "/api/v1/Email/SaveExistsUserEmail", new { email = Mailbox, password = MailboxPassword }));
        // The answer never carries the password back, while the stored copy differs from the plain
        // text and decrypts back to it through the crypto storage service.
        Assert.Equal(JTokenType.Null, linked["Password"].Type);
        var stored = _host.Get<IEmailService>().GetEmail((long)linked["Id"]).Password;
        Assert.NotEqual(MailboxPassword, stored);
        Assert.Equal(MailboxPassword, _host.Get<TORTELIO.Storage.Server.Services.Auth.ICsCryptoStorageService>().Decrypt(stored));

        // The linked mailbox's folders are mapped to their folder types. The four special folders
        // must all be present.
        var types = (await Json(await client.GetAsync("/api/v1/Email/Folders"))).Select(x => (EmailFolderType)(int)x["Type"]).ToList();
        Assert.Contains(EmailFolderType.Inbox, types);
        Assert.Contains(EmailFolderType.Sent, types);
        Assert.Contains(EmailFolderType.Drafts, types);
        Assert.Contains(EmailFolderType.Trash, types);
    }

    [Fact]
    public async Task New_mailbox_takes_its_password_in_the_body_of_a_post()
    {
        var (client, user) = Admin();
        await NewServer(client, user.CustomerId, 2525);
        var email = ApiHost.Unique("new") + "@mail.test";
        // Builds a form-encoded body, not JSON, so the password travels in the post body.
        HttpContent Form(string password) => new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = password });

        // A password under 8 characters is refused with BadRequest. A valid one still gets
        // NotAcceptable because the customer's server was saved without an integration.
        var (shortOne, noIntegration) = (await client.PostAsync("/api/v1/Email/SaveUserEmail", Form("short")), await client.PostAsync("/api/v1/Email/SaveUserEmail", Form("mailbox-secret")));
        Assert.Equal((HttpStatusCode.BadRequest, HttpStatusCode.NotAcceptable), (shortOne.StatusCode, noIntegration.StatusCode));
        Assert.Contains("password less than 8 chars", await shortOne.Content.ReadAsStringAsync());
        Assert.Contains("has no integration", await noIntegration.Content.ReadAsStringAsync());
        // A JSON body reaches the same integration check.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Post(client, "/api/v1/Email/SaveUserEmail", new { email, password = "mailbox-secret" })).StatusCode);
        // The route accepts no GET, so the password can never arrive in the query string.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await client.GetAsync($"/api/v1/Email/SaveUserEmail?email={email}&password=mailbox-secret")).StatusCode);
    }

    [Fact]
    public async Task Messages_come_by_pages_and_filters_and_their_attachment_downloads()
    {
        // Seeds three messages, only one of them with an attachment, into a fresh IMAP folder.
        var name = NewImapFolder(NewMessage("Invoice 7", "invoice.txt"), NewMessage("Meeting"), NewMessage("Report"));
        var (client, user) = await MailUser();
        var folder = await Folder(client, name);
        // The API sees the folder's messages only after this refresh.
        Refresh(user, folder);

        // Sorting by Subject with size=2 returns "Invoice 7" and "Meeting". Count and UnreadCount
        // both stay 3 because nothing has been opened yet.
        var page = await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={folder}&size=2&orderField=Subject&sortOrder=1"));
        Assert.Equal((3, 3), ((int)page["Count"], (int)page["UnreadCount"]));
        Assert.Equal(new[] { "Invoice 7", "Meeting" }, page["Items"].Select(x => (string)x["Subject"]));
        // With offset=2 the one remaining message, "Report", comes back.
        var next = await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={folder}&size=2&offset=2&orderField=Subject&sortOrder=1"));
        Assert.Equal("Report", (string)Assert.Single(next["Items"])["Subject"]);
        // The POST form of Messages takes a search context; the query "invoice" must match exactly
        // one message.
        var found = await Json(await Post(client, "/api/v1/Email/Messages", new { folderId = folder, searchContext = new { query = "invoice" } }));
        var invoice = Assert.Single(found["Items"]);

        // Opening a message through GetMessage marks it read.
        var opened = await Json(await client.GetAsync($"/api/v1/Email/GetMessage?id={invoice["Id"]}"));
        Assert.True((bool)opened["WasRead"]);
        Assert.Equal("invoice.txt", (string)Assert.Single(opened["Attachments"])["FileName"]);
        // An attachment is addressed by folder, IMAP uid (externalId) and file name. Its content
        // is the text NewMessage wrote into it.
        var download = await client.GetAsync($"/api/v1/Email/Attachments?folderId={folder}&externalId={invoice["Uid"]}&fileName=invoice.txt");
        Assert.Equal("content of invoice.txt", await download.Content.ReadAsStringAsync());
        // A file name the message does not carry gives NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/v1/Email/Attachments?folderId={folder}&externalId={invoice["Uid"]}&fileName=other.txt")).StatusCode);
        // Removes the test's folder; the answer is not checked.
        await client.DeleteAsync($"/api/v1/Email/DeleteFolder?folderId={folder}");
    }

    [Fact]
    public async Task Draft_keeps_its_attachment_sending_takes_it_to_the_sink_and_a_reply_names_the_message_it_answers()
    {
        // The sink listens on a free loopback port and writes into its own fresh directory, so
        // messages from other runs are not seen.
        var port = FreePort();
        using var sink = new SmtpSinkServer(port, Path.Combine(AppContext.BaseDirectory, "mail-sink", Guid.NewGuid().ToString("N")));
        // Start is not awaited, so the sink keeps running in the background while the test
        // proceeds.
        _ = sink.Start();
        var original = NewMessage("Question");
        var name = NewImapFolder(original);
        // Passing the port points the customer server's SMTP at this sink.
        var (client, user) = await MailUser(port);
        var subject = ApiHost.Unique("Agenda ");
        var attachment = new { fileName = "agenda.txt", mimeType = "text/plain", base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("1) budget")) };

        // A draft saved with a base64 attachment must show up in the Drafts folder flagged
        // HasAttachments.
        var draft = await Json(await Post(client, "/api/v1/Email/SaveDraft", new { to = new[] { "boris@mail.test" }, subject, body = "See attached", attachments = new[] { attachment } }));
        var drafts = await SpecialFolder(client, EmailFolderType.Drafts);
        var kept = await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={drafts}&size=100"));
        Assert.Contains(kept["Items"], x => (long)x["Id"] == (long)draft["Id"] && (bool)x["HasAttachments"]);

        // Sending refers to the stored attachment by its FileId rather than resending its bytes.
        var fileId = (long)Assert.Single(draft["Attachments"])["FileId"];
        var sent = await Json(await Post(client, "/api/v1/Email/Send", new { id = draft["Id"], to = new[] { "boris@mail.test" }, subject, body = "See attached", attachments = new[] { new { fileId, fileName = "agenda.txt" } } }));
        // Send only files the message in Outbox. Delivery happens in the next line, where the test
        // calls the processing host's sending step itself.
        Assert.Equal(await SpecialFolder(client, EmailFolderType.Outbox), (long)sent["FolderId"]);
        _host.Get<IEmailService>().SendImap(sent.ToObject<EmailMessage>(), user);
        // Polls the sink until a message with the unique subject arrives.
        var mail = Wait(() => sink.Messages().FirstOrDefault(m => m.Contains(subject)));
        Assert.Contains("filename=agenda.txt", mail);
        Assert.Contains("1) budget", mail);

        var folder = await Folder(client, name);
        Refresh(user, folder);
        // Takes the first message of the refreshed folder, which holds only the seeded question.
        var question = (await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={folder}"))).SelectToken("Items[0].Id");
        var reply = await Json(await Post(client, "/api/v1/Email/Send", new { replyToId = question, to = new[] { "boris@mail.test" }, subject = "Re: " + subject, body = "Yes" }));
        _host.Get<IEmailService>().SendImap(reply.ToObject<EmailMessage>(), user);
        // The reply names the answered message through an In-Reply-To header carrying the
        // Message-Id that NewMessage generated.
        Assert.Contains("In-Reply-To: <" + original.MessageId + ">", Wait(() => sink.Messages().FirstOrDefault(m => m.Contains("Re: " + subject))));
        await client.DeleteAsync($"/api/v1/Email/DeleteFolder?folderId={folder}");
    }

    [Fact]
    public async Task Attachment_rights_name_the_user_by_surname_and_address()
    {
        var (client, user) = await MailUser();
        var attachment = new { fileName = "notes.txt", mimeType = "text/plain", base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("notes")) };
        var draft = await Json(await Post(client, "/api/v1/Email/SaveDraft", new { to = new[] { "boris@mail.test" }, subject = ApiHost.Unique("Notes "), body = "See attached", attachments = new[] { attachment } }));
        var opened = await Json(await client.GetAsync($"/api/v1/Email/GetMessage?id={draft["Id"]}"));
        // Rights are asked by the attachment's own Id from GetMessage, not by the draft's FileId.
        var id = (long)Assert.Single(opened["Attachments"])["Id"];

        var rights = await Json(await client.GetAsync($"/api/v1/EmailAttachment/GetRights?id={id}"));
        Assert.Equal(user.Id, (long)rights["user"]["id"]);
        // The rights answer puts the user's login in firstname, and lastname holds the surname the
        // test user is created with.
        Assert.Equal(user.Login, (string)rights["user"]["firstname"]);
        Assert.Equal("Ivanova", (string)rights["user"]["lastname"]);
        Assert.Equal(user.Email, (string)rights["user"]["email"]);
        Assert.Equal("notes.txt", (string)rights["documentView"]["fileName"]);
    }

    [Fact]
    public async Task Marks_labels_moves_and_deletions_reach_the_server_and_a_strangers_folder_is_refused()
    {
        var name = NewImapFolder(NewMessage("First"), NewMessage("Second"));
        var (client, user) = await MailUser();
        var from = await Folder(client, name);
        // A second folder, made through the Create route, serves as the move target.
        var to = (long)(await Json(await client.GetAsync("/api/v1/Email/Create?name=" + ApiHost.Unique("to"))))["Id"];
        Refresh(user, from);
        var items = (await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={from}&size=10")))["Items"];
        var first = (long)items.Single(x => (string)x["Subject"] == "First")["Id"];
        var second = (long)items.Single(x => (string)x["Subject"] == "Second")["Id"];

        // Labels are created by posting an array, and the answer is an array; the first item's Id
        // is used.
        var label = (long)(await Json(await Post(client, "/api/v1/EmailLabels", new[] { new { name = "urgent", color = "#f00" } })))[0]["Id"];
        Assert.Contains(await Json(await client.GetAsync("/api/v1/EmailLabels")), x => (long)x["Id"] == label);
        // Label, read mark and favourite are all set on the first message only, so the label
        // search below must find just that one.
        await Post(client, "/api/v1/Email/Label", new { folderId = from, ids = new[] { first }, labelIds = new[] { label }, enabled = true });
        await Post(client, "/api/v1/Email/MarkAsRead", new { folderId = from, ids = new[] { first }, wasRead = true });
        await client.GetAsync($"/api/v1/Email/MarkAsFavorite?folderId={from}&id={first}");
        // Label ids are sent as strings in the search context.
        var labelled = await Json(await Post(client, "/api/v1/Email/Messages", new { folderId = from, searchContext = new { labels = new[] { label.ToString() } } }));
        Assert.Equal(first, (long)Assert.Single(labelled["Items"])["Id"]);

        // Move answers a JSON true on success. The target is refreshed before its contents are
        // checked.
        Assert.True((bool)await Json(await Post(client, "/api/v1/Email/MoveMessage", new { fromId = from, toId = to, ids = new[] { first } })));
        Refresh(user, to);
        var moved = Assert.Single((await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={to}")))["Items"]);
        // The moved message keeps its read mark and the Important flag that MarkAsFavorite set.
        Assert.Equal(("First", true, true), ((string)moved["Subject"], (bool)moved["WasRead"], (bool)moved["Important"]));

        // Deleting from an ordinary folder moves the message to Trash, where it is found again by
        // the same Id.
        Assert.True((bool)await Json(await Post(client, "/api/v1/Email/Delete", new { folderId = from, ids = new[] { second } })));
        Refresh(user, from);
        Assert.Empty((await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={from}")))["Items"]);
        var trash = await SpecialFolder(client, EmailFolderType.Trash);
        var trashed = (await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={trash}&size=1000")))["Items"].Single(x => (long)x["Id"] == second);
        // Deleting inside Trash by IMAP uid removes the message for good, so after a refresh that
        // uid is gone.
        Assert.True((bool)await Json(await client.DeleteAsync($"/api/v1/Email/Delete?folderId={trash}&externalId={trashed["Uid"]}")));
        Refresh(user, trash);
        Assert.DoesNotContain((await Json(await client.GetAsync($"/api/v1/Email/Messages?folderId={trash}&size=1000")))["Items"], x => (long)x["Uid"] == (long)trashed["Uid"]);

        // A second administrator of another customer links the same mailbox, but the first
        // customer's folder id is still refused with NotAcceptable.
        var (stranger, _) = await MailUser();
        Assert.Equal(HttpStatusCode.NotAcceptable, (await stranger.GetAsync($"/api/v1/Email/MarkAsRead?folderId={from}")).StatusCode);
        await client.DeleteAsync($"/api/v1/Email/DeleteFolder?folderId={from}");
        await client.DeleteAsync($"/api/v1/Email/DeleteFolder?folderId={to}");
    }

    [Fact]
    public async Task Address_book_adds_finds_by_a_part_of_the_address_and_deletes()
    {
        var (client, _) = Admin();
        var name = ApiHost.Unique("boris");
        var saved = await Json(await Post(client, "/api/v1/EmailAddressBook/Save", new { address = $"\"Boris Petrov\" <{name}@mail.test>" }));
        await Post(client, "/api/v1/EmailAddressBook/Save", new { address = $"\"Vera\" <{ApiHost.Unique("vera")}@mail.test>" });

        // Searches with eight characters of the unique name, upper-cased. Exactly the saved entry
        // must match, so the lookup has to match a part of the address regardless of case.
        var found = await Json(await client.GetAsync("/api/v1/EmailAddressBook?like=" + name[2..10].ToUpperInvariant()));
        Assert.Equal((long)saved["Id"], (long)Assert.Single(found)["Id"]);
        await client.DeleteAsync($"/api/v1/EmailAddressBook?id={saved["Id"]}");
        // After deleting one entry, only the other of the two saved entries remains in this new
        // customer's book.
        Assert.Single(await Json(await client.GetAsync("/api/v1/EmailAddressBook")));
    }

    [Fact]
    public async Task Mail_servers_and_domains_are_kept_by_the_customers_administrators_only()
    {
        var (client, user) = Admin();
        // The new customer's server must appear in its administrator's list.
        var server = await NewServer(client, user.CustomerId, 2525);
        Assert.Contains(await Json(await client.GetAsync("/api/v1/EmailServer")), x => (long)x["Id"] == server);
        var (outsider, _) = Admin();
        // An administrator of another customer cannot save a server for this customer.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Post(outsider, "/api/v1/EmailServer/Save", new { name = "x", customerId = user.CustomerId, domains = "x.test" })).StatusCode);

        var domains = await Json(await client.GetAsync($"/api/v1/EmailDomain/list?serverId={server}&customerId={user.CustomerId}"));
        // The domains string given to NewServer comes back as a single domain record.
        Assert.Equal("mail.test", (string)Assert.Single(domains["Domains"])["Domain"]);
        Assert.Equal(HttpStatusCode.NotAcceptable, (await outsider.GetAsync($"/api/v1/EmailDomain/list?serverId={server}&customerId={user.CustomerId}")).StatusCode);
        var link = await Json(await client.GetAsync($"/api/v1/EmailDomain/link?domain={ApiHost.Unique("d")}.invalid&customerId={user.CustomerId}&serverId={server}&isCheck=true"));
        Assert.Equal("127.0.0.1", (string)link["LinkRecord"]);
        Assert.NotEqual((int)CheckDomainStatus.Success, (int)link["Status"]);
        // Adding such a domain outright is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, "/api/v1/EmailDomain", new { domain = ApiHost.Unique("d") + ".invalid", customerId = user.CustomerId, serverId = server })).StatusCode);

        // An outsider's delete gives BadRequest. The owner's delete gives OK and leaves the list
        // empty.
        Assert.Equal(HttpStatusCode.BadRequest, (await outsider.DeleteAsync($"/api/v1/EmailServer?id={server}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.DeleteAsync($"/api/v1/EmailServer?id={server}")).StatusCode);
        Assert.Empty(await Json(await client.GetAsync("/api/v1/EmailServer")));
    }

    /// <summary>A new customer's administrator and a client signed in as them.</summary>
    (HttpClient Client, User User) Admin()
    {
        // Each call makes a fresh user of a new customer, so tests do not share customers.
        var (user, password) = _host.NewUser();
        var roles = _host.Get<IRoleService>();
        // Grants every Admin-type role of the user's customer.
        _host.Get<IRoleRepository>().AddUserRole(user.Id, roles.GetByCustomer(new List<int> { user.CustomerId }).Where(x => x.Type == RoleType.Admin).Select(x => x.Id));
        // The role cache is reset so the new roles apply to the very next request.
        roles.ResetUserCache(user.Id);
        var client = _host.Client();
        // Requests are authenticated with Basic credentials of the new user.
        client.DefaultRequestHeaders.Authorization = ApiHost.Basic(user.Login, password);
        return (client, user);
    }

    /// <summary>An administrator with the customer's server and the test mailbox linked.</summary>
    async Task<(HttpClient Client, User User)> MailUser(int smtpPort = 2525)
    {
        var (client, user) = Admin();
        await NewServer(client, user.CustomerId, smtpPort);
        (await Post(client, "/api/v1/Email/SaveExistsUserEmail", new { email = Mailbox, password = MailboxPassword })).EnsureSuccessStatusCode();
        return (client, user);
    }

    static async Task<long> NewServer(HttpClient client, int customerId, int smtpPort)
    {
        var server = await Json(await Post(client, "/api/v1/EmailServer/Save", new
        {
            name = "dovecot", customerId, domains = "mail.test", imapServer = "127.0.0.1", imapPort = 143,
            imapConnectionType = (int)SecureSocketOptions.None, smtpServer = "127.0.0.1", smtpPort
        }));
        // The saved server's Id is returned for later routes.
        return (long)server["Id"];
    }

    /// <summary>
    /// Finds the folder with this name. Single throws if it is missing or appears twice.
    /// </summary>
    static async Task<long> Folder(HttpClient client, string name) =>
        (long)(await Json(await client.GetAsync("/api/v1/Email/Folders"))).Single(x => (string)x["Name"] == name)["Id"];

    /// <summary>
    /// Takes the first folder of the given special type.
    /// </summary>
    static async Task<long> SpecialFolder(HttpClient client, EmailFolderType type) =>
        (long)(await Json(await client.GetAsync("/api/v1/Email/Folders"))).First(x => (int)x["Type"] == (int)type)["Id"];

    /// <summary>Brings the folder's messages from IMAP, as the processing host does on RefreshEmailFolderItemsMessage.</summary>
    void Refresh(User user, long folderId) =>
        _host.Get<IEmailFetchService>().RefreshMessagesInFolder(new GetEmailMessageRequest { User = _host.Get<IUserRepository>().Get(user.Id), FolderId = folderId });

    static string NewImapFolder(params MimeMessage[] messages)
    {
        // The folder name is unique per call, and the folder is created under the mailbox's first
        // personal namespace.
        var name = ApiHost.Unique("box");
        using var client = new ImapClient();
        client.Connect("127.0.0.1", 143, SecureSocketOptions.None);
        client.Authenticate(Mailbox, MailboxPassword);
        // The true argument creates a folder that can hold messages.
        var folder = client.GetFolder(client.PersonalNamespaces[0]).Create(name, true);
        foreach (var message in messages)
        {
            folder.Append(message);
        }

        client.Disconnect(true);
        return name;
    }

    static MimeMessage NewMessage(string subject, string attachment = null)
    {
        // Each message gets a generated Message-Id on mail.test, which the reply test later reads
        // back.
        var message = new MimeMessage { Subject = subject, MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("mail.test") };
        message.From.Add(new MailboxAddress("Boris Petrov", "boris@mail.test"));
        message.To.Add(new MailboxAddress("Mail Test", Mailbox));
        var body = new BodyBuilder { TextBody = "Body of " + subject };
        if (attachment != null)
            body.Attachments.Add(attachment, Encoding.UTF8.GetBytes("content of " + attachment), new ContentType("text", "plain"));
        message.Body = body.ToMessageBody();
        return message;
    }

    static Task<HttpResponseMessage> Post(HttpClient client, string path, object body) =>
        client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

    /// <summary>
    /// Fails the test with the server's answer text on any non-success status, then parses the body
    /// as JSON.
    /// </summary>
    static async Task<JToken> Json(HttpResponseMessage answer)
    {
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.IsSuccessStatusCode, text);
        return JToken.Parse(text);
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port. The listener is stopped at once so
        // the sink can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls up to 50 times at 100 ms, about five seconds, then tries once more. It returns null if
    /// nothing is found.
    /// </summary>
    static string Wait(Func<string> find)
    {
        for (var i = 0; i < 50; i++)
        {
            var found = find();
            if (found != null)
                return found;
            Thread.Sleep(100);
        }

        return find();
    }

    [Fact]
    public async Task Mail_server_saved_back_as_listed_keeps_its_ssh_password()
    {
        var (client, user) = Admin();
        // The server carries only an SSH integration and no IMAP or SMTP settings.
        var saved = await Json(await Post(client, "/api/v1/EmailServer/Save", new
        {
            name = "ssh", customerId = user.CustomerId, domains = "mail.test",
            integration = new { ssh = new { server = "127.0.0.1", user = "mail", password = "Ssh#pass1", port = 22 } }
        }));
        var listed = (await Json(await client.GetAsync("/api/v1/EmailServer"))).Single(x => (long)x["Id"] == (long)saved["Id"]);
        // The listed form of the server comes back with an empty SSH password. Saving that form
        // again answers with an empty password too.
        Assert.Equal("", (string)(await Json(await Post(client, "/api/v1/EmailServer/Save", listed)))["Integration"]["Ssh"]["Password"]);
        var stored = _host.Get<IEmailServerRepository>().Get((long)saved["Id"]);
        // The repository's stored JSON still holds the original SSH password, so an empty password
        // in a save does not overwrite it.
        Assert.Equal("Ssh#pass1", (string)JObject.Parse(stored.Json)["Ssh"]["Password"]);
    }
}
