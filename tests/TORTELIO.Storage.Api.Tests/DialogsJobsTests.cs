/*
 * Integration tests that start the storage API host in memory and drive its dialogs features
 * (chats, messages, calls, polls, planner, people, webhooks, live socket) through services
 * resolved from its container and through its HTTP and WebSocket routes. DialogsApiHost is one
 * xUnit collection fixture shared by the "dialogs-api" tests. ConfigureWebHost sends the library's
 * storage HTTP client back into the test server. InitializeAsync runs once before the first test,
 * creates a service account and writes its folder id and Basic header into DialogsOptions.Ks24.
 * Each test makes fresh users of a new customer through NewUsers or GroupAsync, so tests share no
 * chats or users.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using TORTELIO.Dialogs.Service.Events;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Dialogs.Service.Options;
using TORTELIO.Dialogs.Service.Services;
using TORTELIO.Dialogs.Service.Solnolix;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Customers;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The storage API host as Program builds it, with its dialogs library joined to the host itself:
/// the KS24 clients call this host's REST routes (Dialogs:Ks24:Url) as a service account
/// (Dialogs:Ks24:Token, Basic credentials) under its "My documents" (Dialogs:Ks24:FolderId).
/// </summary>
public sealed class DialogsApiHost : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// ConfigureWebHost writes this value into DialogsOptions.LiveKit.ApiSecret; as a public
    /// constant, the same secret can be read without going through the options.
    /// </summary>
    public const string LiveKitSecret = "test-secret-that-is-long-enough";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // ConfigureTestServices runs after Program's own registrations, so what is added here lays
        // over them. The named client Ks24Api.HttpClientName gets the test server's in-memory
        // handler as its primary handler; without it, the client's requests would look for a real
        // listener at the Ks24 URL.
        builder.ConfigureTestServices(services =>
        {
            // The test server has no port: the storage calls go through its handler, from loopback.
            services.AddHttpClient(Ks24Api.HttpClientName)
                .ConfigureHttpClient(client => client.DefaultRequestHeaders.Add("X-Real-IP", "127.0.0.1"))
                .ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler());
            // PostConfigure runs after every Configure step, so these values win over the app's
            // configuration. The Ks24 URL is the test server's default base address, so the
            // library's storage routes land on this same host. GuestUrl keeps its {code}
            // placeholder for guest links.
            services.PostConfigure<DialogsOptions>(options =>
            {
                options.Ks24.Url = "http://localhost/";
                options.LiveKit.Url = "ws://127.0.0.1:7880";
                options.LiveKit.ApiKey = "test-key";
                options.LiveKit.ApiSecret = LiveKitSecret;
                options.LiveKit.GuestUrl = "http://127.0.0.1/call/{code}";
            });
        });
    }

    /// <summary>
    /// Resolves from the host's root provider; GetRequiredService throws when T is not registered,
    /// so a missing registration fails the test at that call.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public HttpClient Client()
    {
        // HandleCookies is off, so no sign-in carries over between requests and every caller sets
        // its own Authorization header; each client also says it comes from loopback through
        // X-Real-IP, as the storage client above does.
        var client = CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        client.DefaultRequestHeaders.Add("X-Real-IP", "127.0.0.1");
        return client;
    }

    /// <summary>Users of one new customer, added by an administrator, confirmed, with passwords.</summary>
    public List<(User User, string Password)> NewUsers(int count)
    {
        // One customer per call, with the unique title used both as Title and Company, so users
        // made by separate calls belong to separate customers.
        var title = ApiHost.Unique("customer");
        var customer = Get<ICustomersService>().Add(new Customer { Title = title, Company = title });
        return Enumerable.Range(0, count).Select(_ =>
        {
            var login = ApiHost.Unique("dlg");
            // The password is "Secret#" followed by the first six hex digits of a new GUID, for
            // example "Secret#3f9a0c", so each user gets its own.
            var password = "Secret#" + Guid.NewGuid().ToString("N")[..6];
            // The user is added to the customer made above and marked confirmed; InitializeAsync
            // and the socket test sign in with these passwords right away.
            var added = Get<IRegistrationService>().AddUserByAdmin(new AddAdminUserRequest
            {
                CustomerId = customer.Id, SkipAddCustomerIfNotExists = true, Login = login, Email = login + "@example.com",
                IsConfirmed = true, FirstName = "Anna", Surname = "Ivanova", Password = password
            });
            // The user is read back from IUserRepository by the id AddUserByAdmin returned. The
            // tuple therefore carries the stored record that Dialogs and Credentials read (Id,
            // CustomerId, Login, Name, Email), paired with the plain password kept for Basic or
            // login calls.
            return (Get<IUserRepository>().Get(added.Id), password);
        }).ToList();
    }

    /// <summary>
    /// Maps a storage User to the DialogsUser identity that the dialogs services take as the acting
    /// user; Credentials, next, wraps the same user for the calls that go on to the storage.
    /// </summary>
    public static DialogsUser Dialogs(User user) => new() { Id = user.Id, CustomerId = user.CustomerId, Name = user.Name, Email = user.Email };

    public static Ks24Credentials Credentials(User user) => new() { User = user };

    /// <summary>
    /// xUnit runs this once for the collection before any of its tests, so every test sees the same
    /// service account and folder.
    /// </summary>
    public async Task InitializeAsync()
    {
        // The service account the library calls the storage with, and its "My documents" folder.
        var (service, password) = NewUsers(1)[0];
        // The client signs in with the Basic header ApiHost.Basic builds. CopyPattern is called
        // first, with its answer ignored, so the account's folders are set up before Get lists the
        // roots.
        var client = Client();
        client.DefaultRequestHeaders.Authorization = ApiHost.Basic(service.Login, password);
        await client.GetStringAsync("api/v1/documentdirectory/CopyPattern");
        var roots = JArray.Parse(await client.GetStringAsync("api/v1/documentdirectory/Get"));
        var ks24 = Get<IOptions<DialogsOptions>>().Value.Ks24;
        // First throws when no root has Type 3; that fails InitializeAsync and with it every test
        // of the collection.
        ks24.FolderId = roots.First(d => (int)d["Type"] == 3).Value<long>("Id");
        // The header's ToString gives the whole value, the scheme followed by the encoded login
        // and password. Both values are written into the cached IOptions<DialogsOptions>.Value in
        // place, so readers of that same instance after this point see them.
        ks24.Token = client.DefaultRequestHeaders.Authorization.ToString();
    }

    /// <summary>
    /// WebApplicationFactory already has a DisposeAsync returning ValueTask; this explicit
    /// implementation wraps it to give IAsyncLifetime the Task it asks for.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();
}

/// <summary>
/// Tests marked [Collection("dialogs-api")] share the one DialogsApiHost instance and do not run in
/// parallel with each other.
/// </summary>
[CollectionDefinition("dialogs-api")]
public sealed class DialogsApiCollection : ICollectionFixture<DialogsApiHost>
{
}

/// <summary>
/// The dialogs jobs run from the services the started storage host resolves, with the
/// live events on its socket /api/v1/dialogs/ws.
/// </summary>
[Collection("dialogs-api")]
public sealed class DialogsJobsTests(DialogsApiHost host)
{
    /// <summary>
    /// xUnit makes a new class instance per test, so these services and _passwordA belong to a
    /// single test.
    /// </summary>
    readonly IChatService _chats = host.Get<IChatService>();
    readonly IMessageService _messages = host.Get<IMessageService>();

    /// <summary>
    /// ThrowsAnyAsync passes for DialogsException or any type derived from it, and the expected
    /// status is then compared with the exception's StatusCode.
    /// </summary>
    static async Task Refused(int status, Func<Task> action) =>
        Assert.Equal(status, (await Assert.ThrowsAnyAsync<DialogsException>(action)).StatusCode);

    /// <summary>
    /// Set by GroupAsync to user A's password; it is read only after GroupAsync in the same test,
    /// to call the storage's upload route as A.
    /// </summary>
    string _passwordA;

    /// <summary>
    /// Makes two fresh users of one customer and a group chat that A creates with B as the other
    /// member; the 403 checks on B in later tests rely on A being the creator.
    /// </summary>
    async Task<(User A, User B, ChatDto Chat)> GroupAsync(string title)
    {
        var users = host.NewUsers(2);
        var (a, b) = (users[0].User, users[1].User);
        _passwordA = users[0].Password;
        var chat = await _chats.CreateChatAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a),
            new CreateChatRequest { Type = ChatType.Group, Title = title, MemberIds = [b.Id] }, default);
        return (a, b, chat);
    }

    [Fact]
    public async Task Socket_of_a_signed_in_user_receives_the_events_of_its_chats()
    {
        var users = host.NewUsers(2);
        var (a, (b, password)) = (users[0].User, users[1]);
        // B signs in by password through the v2 login route. The auth token is taken from
        // Response.Result.Tokens.AuthToken, and if that path is missing, the null-forgiving access
        // throws and fails the test.
        var login = await host.Client().PostAsync("api/v2/auth/Login",
            new StringContent(new JObject { ["Login"] = b.Login, ["Password"] = password }.ToString(), Encoding.UTF8, "application/json"));
        var token = JObject.Parse(await login.Content.ReadAsStringAsync()).SelectToken("Response.Result.Tokens.AuthToken")!.ToString();

        // This socket client sends no Authorization header, so the handshake is refused and the
        // thrown exception's message carries the 401 status.
        var anonymous = host.Server.CreateWebSocketClient();
        anonymous.ConfigureRequest = r => r.Headers["X-Real-IP"] = "127.0.0.1";
        Assert.Contains("401", (await Assert.ThrowsAnyAsync<Exception>(() => anonymous.ConnectAsync(new Uri("ws://localhost/api/v1/dialogs/ws"), default))).Message);

        var client = host.Server.CreateWebSocketClient();
        // The bare token goes in Authorization, with no scheme in front of it.
        client.ConfigureRequest = r => { r.Headers["X-Real-IP"] = "127.0.0.1"; r.Headers["Authorization"] = token; };
        using var socket = await client.ConnectAsync(new Uri("ws://localhost/api/v1/dialogs/ws"), default);
        // The socket may be registered after ConnectAsync returns, so this waits up to 50 × 100
        // ms, about five seconds, for B's connection in IConnectionRegistry; an event published
        // before then could miss the socket. If the connection never appears, the loop just ends
        // and the receive below times out.
        for (var i = 0; i < 50 && host.Get<IConnectionRegistry>().Get(b.Id).Count == 0; i++)
            await Task.Delay(100);

        var chat = await _chats.CreateChatAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a),
            new CreateChatRequest { Type = ChatType.Group, Title = "Live", MemberIds = [b.Id] }, default);
        var sent = await _messages.SendAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "live!" }, default);
        // Each ReceiveAsync result is parsed as one whole JSON envelope, so every event must
        // arrive in a single read of at most 64 KiB.
        var buffer = new byte[64 * 1024];
        // After 20 seconds ReceiveAsync is cancelled and throws, failing the test instead of
        // letting it hang.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        JsonElement envelope;
        // Any event of another type that reaches B first is read and skipped, until the
        // message.created envelope arrives.
        do
        {
            var frame = await socket.ReceiveAsync(buffer, timeout.Token);
            envelope = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, frame.Count)).RootElement;
        }
        while (envelope.GetProperty("type").GetString() != "message.created");
        // The envelope names the chat, the new message and A as its author.
        Assert.Equal((chat.Id, sent.Id, a.Id), (envelope.GetProperty("chatId").GetInt64(), envelope.GetProperty("messageId").GetInt64(), envelope.GetProperty("userId").GetInt64()));
        Assert.Equal("live!", envelope.GetProperty("message").GetProperty("text").GetString());
    }

    [Fact]
    public async Task Storage_clients_call_the_host_itself()
    {
        var (a, b, chat) = await GroupAsync("Files");
        var members = await _chats.GetMembersAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id, default);
        // Both id lists are sorted before comparing, so members may come back in any order.
        Assert.Equal(new[] { a.Id, b.Id }.Order(), members.Select(m => m.UserId).Order());
        // The directory call goes to the storage, and .Result blocks on it. The name starts with
        // the surname NewUsers sets, so the storage puts the surname first.
        Assert.StartsWith("Ivanova", host.Get<IUserDirectory>().GetUsersAsync(DialogsApiHost.Credentials(a), [b.Id], default).Result.Single().Name);
        // A user the storage does not know is refused as a member.
        await Refused(400, () => _chats.AddMembersAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id, new MembersRequest { UserIds = [long.MaxValue / 2] }, default));

        // The chat's folder is made in the storage, a document uploaded there, linked and shared.
        var folderId = await _chats.GetUploadFolderAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id, default);
        // A second request returns the same id, so the chat's folder is made once and then reused.
        Assert.Equal(folderId, await _chats.GetUploadFolderAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id, default));
        var documents = host.Get<IKs24Documents>();
        // The content is the 8 UTF-8 bytes of "the plan", which is the size checked next.
        var uploaded = await documents.UploadAsync(new DocumentUpload { ChatId = chat.Id, ChatTitle = "Files", OwnerId = a.Id, FileName = "plan.txt", MimeType = "text/plain", Content = new MemoryStream(Encoding.UTF8.GetBytes("the plan")) }, folderId, default);
        var document = await documents.GetDocumentAsync(DialogsApiHost.Credentials(a), uploaded.DocumentId!.Value, default);
        Assert.Equal(("plan.txt", 8L, uploaded.FileId), (document.Name, document.Size, document.FileId));
        // The file is attached both by id in FileIds and with its document id in Files; the
        // message comes back with one attachment named after the uploaded file.
        var message = await _messages.SendAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id,
            new SendMessageRequest { Text = "see the plan", FileIds = [uploaded.FileId], Files = [new AttachmentMeta { FileId = uploaded.FileId, DocumentId = uploaded.DocumentId }] }, default);
        Assert.Equal("plan.txt", Assert.Single(message.Attachments).Name);
        // B, a member but not the uploader, gets a non-empty edit link for the document.
        Assert.False(string.IsNullOrEmpty(await _chats.GetEditLinkAsync(DialogsApiHost.Dialogs(b), uploaded.DocumentId.Value, default)));
        // A file the user uploads to the storage for registered users is attached by its id.
        var http = host.Client();
        http.DefaultRequestHeaders.Authorization = ApiHost.Basic(a.Login, _passwordA);
        // A multipart form with the access modifier field and a File part named photo.jpg; its 7
        // bytes ("a photo") are the attachment size checked below.
        var form = new MultipartFormDataContent { { new StringContent("ForRegistered"), "FileAccessModifier" }, { new ByteArrayContent(Encoding.UTF8.GetBytes("a photo")), "File", "photo.jpg" } };
        // The upload answer is parsed as JSON, and its Id is the storage file id that the message
        // then attaches.
        var fileId = JObject.Parse(await (await http.PostAsync("api/v1/files/Upload", form)).Content.ReadAsStringAsync()).Value<long>("Id");
        var withFile = await _messages.SendAsync(DialogsApiHost.Dialogs(a), DialogsApiHost.Credentials(a), chat.Id, new SendMessageRequest { FileIds = [fileId] }, default);
        Assert.Equal((fileId, "photo.jpg", 7L), (withFile.Attachments[0].FileId, withFile.Attachments[0].Name, withFile.Attachments[0].Size));
        // A document id that no document has, half of long.MaxValue, makes the documents client
        // throw DialogsKs24Exception.
        await Assert.ThrowsAsync<DialogsKs24Exception>(() => documents.GetDocumentAsync(DialogsApiHost.Credentials(a), long.MaxValue / 2, default));
        // Two fresh users have no busy entries in the calendar.
        Assert.Empty(await host.Get<IKs24Calendar>().GetBusyUntilAsync(DialogsApiHost.Credentials(a), [a.Id, b.Id], default));
    }

    [Fact]
    public async Task Chats_and_messages_run_from_the_host_container()
    {
        var (a, b, chat) = await GroupAsync("Team");
        var (da, db) = (DialogsApiHost.Dialogs(a), DialogsApiHost.Dialogs(b));
        // B is only a member so far, so renaming is refused with 403.
        await Refused(403, () => _chats.UpdateChatAsync(db, chat.Id, new UpdateChatRequest { Title = "Mine" }, default));
        // A, the creator, makes B an admin, and the later steps by B run with that role.
        await _chats.SetMemberRoleAsync(da, chat.Id, b.Id, new MemberRoleRequest { Role = MemberRole.Admin }, default);
        await _chats.SetDraftAsync(db, chat.Id, new DraftRequest { Text = "draft" }, default);
        var root = await _messages.SendAsync(da, DialogsApiHost.Credentials(a), chat.Id, new SendMessageRequest { Text = "hello team" }, default);
        var reply = await _messages.SendAsync(db, DialogsApiHost.Credentials(b), chat.Id, new SendMessageRequest { Text = "hi", ReplyToId = root.Id }, default);
        await _messages.AddReactionAsync(db, root.Id, new ReactionRequest { Emoji = "👍" }, default);
        Assert.True((await _messages.SetPinnedAsync(da, root.Id, true, default)).IsPinned);
        // B marks the chat read up to the root message.
        await _chats.MarkReadAsync(db, chat.Id, new ReadRequest { MessageId = root.Id }, default);
        // Only B is listed as a reader of A's message; A, the sender, is not among the
        // ReadUserIds.
        Assert.Equal(new[] { b.Id }, (await _messages.GetReadersAsync(da, root.Id, default)).ReadUserIds);
        Assert.Equal(root.Id, reply.ReplyTo.Id);
        var (outsider, _) = host.NewUsers(1)[0];
        // A user outside the chat gets 404 rather than 403, so a chat one doesn't belong to is
        // reported as not found.
        await Refused(404, () => _messages.SendAsync(DialogsApiHost.Dialogs(outsider), DialogsApiHost.Credentials(outsider), chat.Id, new SendMessageRequest { Text = "let me in" }, default));
        // Clearing history as B empties only B's view: A still gets both messages, the root and
        // the reply.
        await _chats.ClearHistoryAsync(db, chat.Id, default);
        Assert.Empty(await _messages.GetMessagesAsync(db, chat.Id, new MessagesQuery(), default));
        Assert.Equal(2, (await _messages.GetMessagesAsync(da, chat.Id, new MessagesQuery(), default)).Count);
    }

    [Fact]
    public async Task Calls_polls_and_planner_run_from_the_host_container()
    {
        var (a, b, chat) = await GroupAsync("Meet");
        var (da, db) = (DialogsApiHost.Dialogs(a), DialogsApiHost.Dialogs(b));
        var calls = host.Get<ICallService>();
        // A direct chat between A and B for the call; the guest link below uses the group chat
        // instead.
        var direct = await _chats.CreateChatAsync(da, DialogsApiHost.Credentials(a), new CreateChatRequest { Type = ChatType.Direct, MemberIds = [b.Id] }, default);
        var call = await calls.JoinAsync(da, direct.Id, new CallRequest { Notify = true }, default);
        // B accepting the call gets the same room that A joined.
        Assert.Equal(call.Room, (await calls.AcceptAsync(db, call.CallId.Value, default)).Room);
        await calls.EndAsync(db, call.CallId.Value, default);
        // Once B has ended the call, accepting it again is refused with 400.
        await Refused(400, () => calls.AcceptAsync(da, call.CallId.Value, default));
        var link = await host.Get<ICallExtrasService>().CreateGuestLinkAsync(da, chat.Id, default);
        // A guest joining by the link's code lands in the room named "chat-" followed by the group
        // chat's id, for example "chat-42" for chat 42.
        Assert.Equal("chat-" + chat.Id, (await host.Get<ICallExtrasService>().JoinAsGuestAsync(link.Code, "Ann", default)).Room);

        var polls = host.Get<IPollService>();
        var poll = await polls.CreateAsync(da, chat.Id, new CreatePollRequest { Question = "Where?", Options = ["Cafe", "Park"] }, default);
        // B votes for the second option, and the result counts one voter.
        Assert.Equal(1, (await polls.VoteAsync(db, poll.Id, new VoteRequest { OptionIds = [poll.Poll.Options[1].Id] }, default)).TotalVoters);
        // B may vote but may not close A's poll, which gives 403.
        await Refused(403, () => polls.CloseAsync(db, poll.Id, default));

        var planner = host.Get<IPlannerService>();
        // Sending five seconds ahead is refused with 400 while an hour ahead is accepted below, so
        // the planner needs a lead somewhere between those two.
        await Refused(400, () => planner.ScheduleAsync(da, DialogsApiHost.Credentials(a), chat.Id,
            new ScheduleMessageRequest { Message = new SendMessageRequest { Text = "too soon" }, SendAt = DateTime.UtcNow.AddSeconds(5) }, default));
        var scheduled = await planner.ScheduleAsync(da, DialogsApiHost.Credentials(a), chat.Id,
            new ScheduleMessageRequest { Message = new SendMessageRequest { Text = "later" }, SendAt = DateTime.UtcNow.AddHours(1) }, default);
        // The scheduled message is the only one listed for the chat.
        Assert.Equal(scheduled.Id, Assert.Single(await planner.GetScheduledAsync(da, chat.Id, default)).Id);
        // A reminder set a day ahead is not yet due.
        Assert.False((await planner.RemindAsync(db, poll.Id, new ReminderRequest { RemindAt = DateTime.UtcNow.AddDays(1) }, default)).IsDue);
    }

    [Fact]
    public async Task People_and_webhooks_run_from_the_host_container()
    {
        var (a, b, chat) = await GroupAsync("Bots");
        var (da, db) = (DialogsApiHost.Dialogs(a), DialogsApiHost.Dialogs(b));
        var people = host.Get<IPeopleService>();
        // B blocks A, so B's block list then holds only A.
        await people.SetBlockedAsync(db, a.Id, true, default);
        Assert.Equal(new[] { a.Id }, await people.GetBlockedAsync(db, default));
        // B blocking itself is refused with 400.
        await Refused(400, () => people.SetBlockedAsync(db, b.Id, true, default));
        await people.SetStatusAsync(db, new UserStatusRequest { Text = "On holiday", Until = DateTime.UtcNow.AddDays(1) }, default);
        // Touch marks A as seen now, which the presence check reads as online.
        await people.TouchAsync(a.Id, default);
        var presence = (await people.GetPresenceAsync(DialogsApiHost.Credentials(a), [a.Id, b.Id], default)).ToDictionary(p => p.UserId);
        Assert.True(presence[a.Id].IsOnline);
        // B's status text is read back while its Until is still a day ahead.
        Assert.Equal("On holiday", presence[b.Id].StatusText);

        var webhooks = host.Get<IWebhookService>();
        // B, a plain member of this chat, cannot create a webhook, which gives 403.
        await Refused(403, () => webhooks.CreateAsync(db, chat.Id, new WebhookRequest { Name = "Mine" }, default));
        var hook = await webhooks.CreateAsync(da, chat.Id, new WebhookRequest { Name = "CI" }, default);
        // The token is the text after the last '/' of the hook URL, for example "abc" for a URL
        // ending in "/hooks/abc". Posting with it puts the message in the chat under the hook's
        // name as BotName.
        var posted = await webhooks.PostAsync(hook.Url[(hook.Url.LastIndexOf('/') + 1)..], new WebhookMessageRequest { Text = "build passed" }, default);
        Assert.Equal(("CI", "build passed"), (posted.BotName, posted.Text));
        // An unknown token gives 404.
        await Refused(404, () => webhooks.PostAsync("nope", new WebhookMessageRequest { Text = "x" }, default));
    }

    [Fact]
    public async Task A_bot_posts_into_the_chat_at_its_webhook_address()
    {
        var (a, _, chat) = await GroupAsync("Hooks");
        var hook = await host.Get<IWebhookService>().CreateAsync(DialogsApiHost.Dialogs(a), chat.Id, new WebhookRequest { Name = "CI" }, default);
        var body = new StringContent(new JObject { ["Text"] = "deployed" }.ToString(), Encoding.UTF8, "application/json");
        // The hook URL is posted over HTTP without credentials and answers 200; the message then
        // appears in A's history with the hook's name as BotName.
        Assert.Equal(200, (int)(await host.Client().PostAsync(hook.Url, body)).StatusCode);
        Assert.Contains(await _messages.GetMessagesAsync(DialogsApiHost.Dialogs(a), chat.Id, new MessagesQuery(), default), m => (m.BotName, m.Text) == ("CI", "deployed"));
        // An unknown token on the same route form gives 404.
        Assert.Equal(404, (int)(await host.Client().PostAsync("api/v1/dialogs/hooks/nope", body)).StatusCode);
    }
}
