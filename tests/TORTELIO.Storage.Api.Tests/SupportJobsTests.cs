/*
 * Exercises notifications, product notifications, support feedback, services health and version,
 * reindex, address search, chat membership and the WebSocket for chat and document sync against
 * the in-process host. HTTP calls are mixed with direct repository and service calls that arrange
 * state the routes do not create. As builds a request whose credentials are optional, with the
 * default tuple meaning anonymous, and Call sends it and returns status and parsed body without
 * asserting, so refusals can be checked. NewAdmin registers a fresh customer so its owner acts as
 * administrator. The nested Socket class wraps a test-server WebSocket that authenticates with a
 * token on opening and reads until a message of a wanted type arrives. Tests that change shared
 * settings or tables undo those changes in finally blocks.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Entities;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Contacts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Services;
using TORTELIO.Storage.Server.Contracts.V2.Auth;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Notifications;
using TORTELIO.Storage.Server.Dal.Notifications.Entities;
using TORTELIO.Storage.Server.Services.Auth;
using TORTELIO.Storage.Server.Services.Chats;
using TORTELIO.Storage.Server.Services.Chats.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Dal.Postgre.Impl;
using Dapper;
using AccessType = TORTELIO.Storage.Server.Contracts.AccessType;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// Notifications, support, health and version, reindex, address search and the socket of
/// chat and document sync, through the host's HTTP pipeline.
/// </summary>
[Collection("api")]
public sealed class SupportJobsTests
{
    /// <summary>
    /// Shared fixture for the "api" collection. Each call asks it for a client, and its services
    /// reach repositories, settings and the bus directly.
    /// </summary>
    readonly ApiHost _host;

    public SupportJobsTests(ApiHost host)
    {
        _host = host;
    }

    /// <summary>
    /// A default tuple has a null User, and then no Authorization header is added, which is how the
    /// tests send anonymous requests.
    /// </summary>
    HttpRequestMessage As(HttpMethod method, string url, (User User, string Password) who, object body = null)
    {
        var request = new HttpRequestMessage(method, url);
        if (who.User != null)
            request.Headers.Authorization = ApiHost.Basic(who.User.Login, who.Password);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Returns status and body together. An empty answer body gives a null token, which lets a test
    /// assert that nothing came back.
    /// </summary>
    async Task<(HttpStatusCode Status, JToken Body)> Call(HttpMethod method, string url, (User, string) who, object body = null)
    {
        var answer = await _host.Client().SendAsync(As(method, url, who, body));
        var text = await answer.Content.ReadAsStringAsync();
        return (answer.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
    }

    /// <summary>The owner of a new customer, its administrator, as the customer registration makes it.</summary>
    async Task<(User, string)> NewAdmin()
    {
        // The address is made unique so the user can be found again by email after registering.
        var email = ApiHost.Unique("owner") + "@example.com";
        // The CanRegisterCustomer setting is written as "true" before every registration and is
        // left in place afterwards.
        _host.Get<IMessageSettingsService>().Add(MessageKeys.CanRegisterCustomer, "true", null);
        // The registration route is called anonymously with a new customer title and its owner's
        // details.
        var (status, _) = await Call(HttpMethod.Post, "/api/v2/Customer/Register", default, new
        {
            Title = ApiHost.Unique("customer"),
            Owner = new { FirstName = "Vera", Surname = "Admin", Email = email, Password = "Secret#17x" }
        });
        Assert.Equal(HttpStatusCode.OK, status);
        // Looks the owner up by the registered email and pairs them with the same password, so the
        // result works with As.
        return (_host.Get<IUserRepository>().Get(email), "Secret#17x");
    }

    [Fact]
    public async Task Notifications_are_listed_and_marked_read_and_an_administrator_publishes_the_product_notification()
    {
        var user = _host.NewUser();
        var repository = _host.Get<INotificationRepository>();
        // The notifications are saved straight through the repository in the Arrived state and
        // linked to the one user, so the list below holds exactly these two.
        var items = repository.Save(new List<NotificationInfo>
        {
            new NotificationInfo { Title = "Maintenance", CustomerId = user.User.CustomerId, State = NotificationState.Arrived },
            new NotificationInfo { Title = "Release", CustomerId = user.User.CustomerId, State = NotificationState.Arrived }
        });
        repository.Link(items, new List<long> { user.User.Id });

        var (_, list) = await Call(HttpMethod.Get, "/api/v1/Notifications", user);
        // The list comes back in reverse order of saving, with the second saved item first.
        Assert.Equal(new[] { "Release", "Maintenance" }, list.Select(x => (string)x["Title"]));

        // maxId is the id of the first saved item. Afterwards, in the same order, the item above
        // maxId reads Scheduled and the one at maxId reads Archived.
        Assert.Equal(true, (await Call(HttpMethod.Get, "/api/v1/Notifications/markasread?maxId=" + items[0].Id, user)).Body.Value<bool>());
        (_, list) = await Call(HttpMethod.Get, "/api/v1/Notifications", user);
        Assert.Equal(new[] { (int)NotificationState.Scheduled, (int)NotificationState.Archived }, list.Select(x => (int)x["State"]));

        var settings = _host.Get<IMessageSettingsService>();
        var admin = await NewAdmin();
        var notification = new { UpdateInfo = new { UpdateId = ApiHost.Unique("update"), Version = "17.1", Topic = "Release", IsEnabled = true } };
        // Product notifications are served in the hosted (saas) edition only.
        var edition = settings.Get(MessageKeys.AppType);
        // Only an unset AppType is filled in; the finally block deletes it again, so a value
        // already present is neither changed nor removed.
        if (edition == null)
            settings.Add(MessageKeys.AppType, "saas", null);
        try
        {
            // Product notification errors come back as codes in the body: an ordinary user gets
            // one code and an administrator with an empty body another.
            Assert.Equal(51006, (int)(await Call(HttpMethod.Post, "/api/v1/ProductNotification", user, notification)).Body["ErrorCode"]);
            Assert.Equal(51012, (int)(await Call(HttpMethod.Post, "/api/v1/ProductNotification", admin, new { })).Body["ErrorCode"]);
            Assert.Equal(HttpStatusCode.OK, (await Call(HttpMethod.Post, "/api/v1/ProductNotification", admin, notification)).Status);
            // Reading is anonymous and returns the notification just published under
            // Response.Result.
            var (_, shown) = await Call(HttpMethod.Get, "/api/v1/ProductNotification", default);
            Assert.Equal(notification.UpdateInfo.UpdateId, (string)shown["Response"]["Result"]["UpdateInfo"]["UpdateId"]);
        }
        finally
        {
            if (edition == null)
                settings.Delete(MessageKeys.AppType, null);
        }
    }

    [Fact]
    public async Task Feedback_is_stored_from_anyone_and_listed_to_administrators_with_its_files()
    {
        var subject = ApiHost.Unique("subject");
        // Feedback is posted anonymously. The file ids are plain numbers with no upload behind
        // them, and they are stored and listed back as given.
        var (status, saved) = await Call(HttpMethod.Post, "/api/v1/Support/Feedback", default,
            new { Subject = subject, Text = "Messages arrive late", Email = "guest@example.com", FileIds = new[] { 3, 8 } });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True((long)saved["Id"] > 0);
        // The posted Email is returned as Contact, and the Subject is listed as Title below.
        Assert.Equal("guest@example.com", (string)saved["Contact"]);

        var (_, listed) = await Call(HttpMethod.Get, "/api/v1/Support/Feedback", await NewAdmin());
        var mine = listed.Single(x => (string)x["Title"] == subject);
        Assert.Equal(new long[] { 3, 8 }, mine["FileIds"].Select(x => (long)x));

        // Anonymous reading is refused with 400, while an ordinary user gets a success with an
        // empty body.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call(HttpMethod.Get, "/api/v1/Support/Feedback", default)).Status);
        Assert.Null((await Call(HttpMethod.Get, "/api/v1/Support/Feedback", _host.NewUser())).Body);
    }

    [Fact]
    public async Task Services_health_asks_the_search_host_the_host_is_set_to()
    {
        var (status, body) = await Call(HttpMethod.Get, "/api/v1/ServicesHealth", _host.NewUser());
        Assert.Equal(HttpStatusCode.OK, status);
        // There is exactly one health entry, and it is named by the search service's configured
        // ApiUrl, so the check follows the host's settings.
        var search = Assert.Single(body["Healths"]);
        Assert.Equal(_host.Get<Bralanor.Search.Core.Rest.ISearchServiceSettings>().ApiUrl, (string)search["Name"]);
        // The version route is read without credentials and only the presence of its version field
        // is checked.
        Assert.NotNull(JObject.Parse(await _host.Client().GetStringAsync("/api/v1/Version"))["version"]);
    }

    [Fact]
    public async Task Reindex_puts_the_reindex_message_on_the_bus_for_an_administrator_only()
    {
        var bus = _host.Get<ISingleRmqBus>();
        // The message count is taken before the calls because other tests also send to this
        // exchange on the shared bus.
        var before = bus.GetMessageExchange<ReindexContactMessage>(nameof(ReindexContactMessage)).Count;

        // Both reindex routes refuse an ordinary user with 406, while an anonymous caller gets 401
        // instead.
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Call(HttpMethod.Get, "/api/v1/Reindex/Contact", _host.NewUser())).Status);
        Assert.Equal(HttpStatusCode.NotAcceptable, (await Call(HttpMethod.Get, "/api/v1/Reindex/Email", _host.NewUser())).Status);

        var (status, body) = await Call(HttpMethod.Get, "/api/v1/Reindex/Contact", await NewAdmin());
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(body.Value<bool>());
        var queued = bus.GetMessageExchange<ReindexContactMessage>(nameof(ReindexContactMessage));
        // An administrator's call adds exactly one message, and that message has DropOld set.
        Assert.Equal(before + 1, queued.Count);
        Assert.True(queued.Last().DropOld);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Call(HttpMethod.Get, "/api/v1/Reindex/Email", default)).Status);
    }

    [Fact]
    public async Task Address_search_finds_a_house_by_the_words_of_its_path_for_administrators_only()
    {
        // Each hex digit of a new GUID becomes a letter from 'a' to 'p' (digit c, value 12, gives
        // 'm'), so the street name is unique and made of letters only.
        var street = "Street" + string.Concat(Guid.NewGuid().ToString("N").Select(x => (char)('a' + Convert.ToInt32(x.ToString(), 16))));
        // The id is a random non-negative number below 10^12, and the two houses use id + 1 and id
        // + 2.
        var id = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray())) % 1_000_000_000_000;
        using (var db = _host.Get<IConnectionProvider>().GetConnection(ConstsRepositories.R7StorageServerConnection))
        {
            // The type rows use ON CONFLICT DO NOTHING so repeated runs reuse them. The address,
            // its two houses and the relations that place the houses under the street are new on
            // every run.
            db.Execute(@"INSERT INTO public.""AddressTypes"" (""Id"", ""Name"", ""ShortName"") VALUES (9171, 'street', 'st') ON CONFLICT DO NOTHING;
                INSERT INTO public.""HouseTypes"" (""Id"", ""Name"", ""ShortName"") VALUES (9171, 'house', 'h') ON CONFLICT DO NOTHING;
                INSERT INTO public.""Address"" (""ObjectId"", ""Name"", ""TypeId"", ""Level"") VALUES (:id, :street, 9171, 7);
                INSERT INTO public.""Houses"" (""ObjectId"", ""Name"", ""TypeId"", ""PostIndex"") VALUES (:id + 1, '5', 9171, '101000'), (:id + 2, '15', 9171, '101001');
                INSERT INTO public.""Relations"" (""ObjectId"", ""ParentId"", ""ObjectType"") VALUES (:id, 0, 1), (:id + 1, :id, 2), (:id + 2, :id, 2);",
                new { id, street });
        }

        try
        {
            var admin = await NewAdmin();
            // Searching for the street name plus " 5" returns the house named "5" alone, not "15".
            var (status, body) = await Call(HttpMethod.Post, "/api/v2/Address/search", admin, new { Search = street + " 5" });
            Assert.Equal(HttpStatusCode.OK, status);
            var found = Assert.Single(body["Response"]["Result"]["Result"]);
            Assert.Equal(id + 1, (long)found["Id"]);
            // The result name is built from the type short names and object names of the inserted
            // rows.
            Assert.Equal($"st {street} h 5", (string)found["Name"]);
            Assert.Equal("101000", (string)found["PostIndex"]);

            // An ordinary user is refused with 406, and an administrator's request with an empty
            // body gets 400.
            Assert.Equal(HttpStatusCode.NotAcceptable, (await Call(HttpMethod.Post, "/api/v2/Address/search", _host.NewUser(), new { Search = street })).Status);
            var empty = As(HttpMethod.Post, "/api/v2/Address/search", admin);
            empty.Content = new StringContent("", Encoding.UTF8, "application/json");
            Assert.Equal(HttpStatusCode.BadRequest, (await _host.Client().SendAsync(empty)).StatusCode);
        }
        finally
        {
            // The register load of the processing host runs only while no address is stored.
            using var db = _host.Get<IConnectionProvider>().GetConnection(ConstsRepositories.R7StorageServerConnection);
            // Removes only the rows this run inserted, by id; the type rows stay for later runs.
            db.Execute(@"DELETE FROM public.""Relations"" WHERE ""ObjectId"" IN (:id, :id + 1, :id + 2); DELETE FROM public.""Houses"" WHERE ""ObjectId"" IN (:id + 1, :id + 2);
                DELETE FROM public.""Address"" WHERE ""ObjectId"" = :id", new { id });
        }
    }

    /// <summary>
    /// Wraps one client WebSocket to the test server. It is opened through Open and released with
    /// await using in the tests.
    /// </summary>
    sealed class Socket : IAsyncDisposable
    {
        readonly WebSocket _socket;

        Socket(WebSocket socket) => _socket = socket;

        /// <summary>
        /// The first message sent carries the token. Its answer, a type 1 message, is left unread
        /// for the test to check.
        /// </summary>
        public static async Task<Socket> Open(ApiHost host, string token)
        {
            // Program.Main hands the built host's services to Startup, which the socket handler resolves from.
            typeof(Program).Assembly.GetType("TORTELIO.Storage.Server.Api.Host.Startup").GetField("Factory").SetValue(null, host.Services);
            var socket = new Socket(await host.Server.CreateWebSocketClient().ConnectAsync(new Uri(host.Server.BaseAddress, "ws"), CancellationToken.None));
            await socket.Send(new { RequestId = "auth", Type = 1, Auth = new { ClientToken = token } });
            return socket;
        }

        /// <summary>
        /// Sends each object as one complete JSON text frame.
        /// </summary>
        public Task Send(object message) =>
            _socket.SendAsync(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>The next message of the given type; null when the socket closes first.</summary>
        public async Task<JObject> Next(int type)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var count = 0;
                WebSocketReceiveResult result;
                try
                {
                    do
                    {
                        result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), timeout.Token);
                        count += result.Count;
                    } while (!result.EndOfMessage);
                }
                catch (WebSocketException)
                {
                    return null;
                }
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                var message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count));
                if ((int)message["Type"] == type)
                    return message;
            }
        }

        /// <summary>
        /// Aborts the socket without a close handshake before releasing it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _socket.Abort();
            _socket.Dispose();
            await Task.CompletedTask;
        }
    }

    [Fact]
    public void Removing_one_member_of_a_group_keeps_the_group_with_the_others()
    {
        // Three users in a group room, with the first as owner, who is the one removing the third
        // member.
        var users = new[] { _host.NewUser().User, _host.NewUser().User, _host.NewUser().User };
        var room = ApiHost.Unique("room");
        _host.Get<IChatRoomRepository>().Save(new ChatRoomInfo { GroupUid = room, Type = ChatRoomInfoTypesEnum.Group, Title = "Team", Description = "Team", OwnerId = users[0].Id, LastActivityDate = DateTime.UtcNow });
        _host.Get<IChatMemberRepository>().Save(users.Select(x => new ChatMember { GroupUid = room, Jid = x.Jid, UserId = x.Id, IsEnabled = true, CanSendMessages = true }).ToList());

        _host.Get<IChatMemberManager>().Delete(new DeleteChatMembers { CurrentUser = users[0], GroupUid = room, MembersJid = new List<string> { users[2].Jid } });

        Assert.NotNull(_host.Get<IChatRoomRepository>().Get(room));
        // The room still exists and exactly the first two users remain as members.
        Assert.Equal(new[] { users[0].Id, users[1].Id }.OrderBy(x => x), _host.Get<IChatMemberRepository>().Get(room).Data.Select(x => x.UserId).OrderBy(x => x));
    }

    [Fact]
    public async Task Socket_clients_exchange_chat_messages_and_document_notifications_and_a_wrong_token_is_refused()
    {
        var anna = _host.NewUser();
        var login = ApiHost.Unique("user");
        // The second user is created in the first user's customer with the same password, so both
        // can log in through the token service.
        var added = _host.Get<IRegistrationService>().AddUserByAdmin(new AddAdminUserRequest
        {
            CustomerId = anna.User.CustomerId, SkipAddCustomerIfNotExists = true, Login = login, Email = login + "@example.com",
            IsConfirmed = true, FirstName = "Boris", Surname = "Petrov", Password = anna.Password
        });
        var boris = (User: _host.Get<IUserRepository>().Get(added.Id), anna.Password);

        var room = ApiHost.Unique("room");
        _host.Get<IChatRoomRepository>().Save(new ChatRoomInfo { GroupUid = room, Title = "Team", Description = "Team", OwnerId = anna.User.Id, LastActivityDate = DateTime.UtcNow });
        _host.Get<IChatMemberRepository>().Save(new[] { anna.User, boris.User }
            .Select(x => new ChatMember { GroupUid = room, Jid = x.Jid, UserId = x.Id, IsEnabled = true, CanSendMessages = true }).ToList());

        await Call(HttpMethod.Get, "/api/v1/DocumentDirectory/CopyPattern", anna);
        var (_, directories) = await Call(HttpMethod.Get, "/api/v1/DocumentDirectory/Get?type=3", anna);
        var upload = As(HttpMethod.Post, "/api/v1/Documents/Upload", anna);
        // The upload goes into the first directory of type 3, named by id in the Directories
        // header.
        upload.Headers.Add("Directories", (string)directories[0]["Id"]);
        upload.Content = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("Quarterly plan")), "File", "plan.txt" } };
        // The upload answers with a JSON array, and the first element's Id is the new document.
        var document = (long)JArray.Parse(await (await _host.Client().SendAsync(upload)).Content.ReadAsStringAsync())[0]["Id"];
        // Gives the second user Write access, so both sockets can send document messages about the
        // same document.
        _host.Get<IDocumentService>().ShareEntity(new ShareEntityRequest
        {
            User = anna.User, Ids = new List<long> { document }, UserIds = new List<long> { boris.User.Id }, EntityType = EntityTypes.Document, Type = AccessType.Write
        });

        var tokens = _host.Get<IAuthTokenService>();
        // Each login uses a new device id, so each socket gets its own token.
        string Token((User User, string Password) who) => tokens.MultiLogin(new LoginRequest
        {
            Login = who.User.Login, Password = who.Password, DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1"
        }).AuthToken;
        await using var a = await Socket.Open(_host, Token(anna));
        await using var b = await Socket.Open(_host, Token(boris));
        // The first type 1 message on each socket answers the authentication, and a null Error
        // means it was accepted.
        Assert.Null((await a.Next(1))["Error"].Value<string>());
        Assert.Null((await b.Next(1))["Error"].Value<string>());

        await a.Send(new { RequestId = "m1", Type = 4, Message = new { ChatId = room, Text = "Hello Boris" } });
        // A type 4 request with a Message sent on one socket reaches the other as a type 7 message
        // carrying the text, the sender's Jid and a recent date.
        var received = await b.Next(7);
        Assert.Equal("Hello Boris", (string)received["Message"]["Text"]);
        Assert.Equal(anna.User.Jid, (string)received["Message"]["FromJid"]);
        Assert.True((DateTime)received["Message"]["Date"] > DateTime.UtcNow.AddMinutes(-5));

        await b.Send(new { RequestId = "h1", Type = 11, History = new { ChatId = room, Offset = 0, Size = 10 } });
        var history = (await b.Next(11))["History"]["Messages"].Single();
        Assert.Equal("Hello Boris", (string)history["Text"]);
        // The history holds the same message id, so the relayed message was also stored.
        Assert.Equal((long)received["Message"]["Id"], (long)history["Id"]);
        await b.Send(new { RequestId = "l1", Type = 3, List = new { } });
        Assert.Contains(room, (await b.Next(3))["List"]["Rooms"].Select(x => (string)x["ChatId"]));

        await a.Send(new { RequestId = "o1", Type = 12, DocumentMessage = new { DocumentId = document } });
        // Reads the first socket's own type 12 message, so the next type 12 read there is the one
        // the second user's request causes.
        await a.Next(12);
        await b.Send(new { RequestId = "o2", Type = 12, DocumentMessage = new { DocumentId = document } });
        Assert.Equal(boris.User.Id, (long)(await a.Next(12))["DocumentMessage"]["FromUser"]["Id"]);
        await a.Send(new { RequestId = "c1", Type = 14, DocumentMessage = new { DocumentId = document, Base64 = "aGVsbG8=" } });
        // The Base64 payload is passed to the other socket unchanged.
        Assert.Equal("aGVsbG8=", (string)(await b.Next(14))["DocumentMessage"]["Base64"]);
        await b.Send(new { RequestId = "x1", Type = 13, DocumentMessage = new { DocumentId = document } });
        Assert.Equal(boris.User.Id, (long)(await a.Next(13))["DocumentMessage"]["FromUser"]["Id"]);

        await using var stranger = await Socket.Open(_host, Guid.NewGuid().ToString("N"));
        // A random token gets an error text in the type 1 answer, and the next read returns null
        // because the socket ends.
        Assert.Equal("Wrong format Auth field can not be null", (string)(await stranger.Next(1))["Error"]["Error"]);
        Assert.Null(await stranger.Next(0));
    }

    [Fact]
    public async Task A_chat_message_reaches_the_room_without_the_token_its_sender_sent_with_it()
    {
        var anna = _host.NewUser();
        var boris = _host.NewUser();
        var room = ApiHost.Unique("room");
        _host.Get<IChatRoomRepository>().Save(new ChatRoomInfo { GroupUid = room, Title = "Pair", Description = "Pair", OwnerId = anna.User.Id, LastActivityDate = DateTime.UtcNow });
        _host.Get<IChatMemberRepository>().Save(new[] { anna.User, boris.User }
            .Select(x => new ChatMember { GroupUid = room, Jid = x.Jid, UserId = x.Id, IsEnabled = true, CanSendMessages = true }).ToList());

        var tokens = _host.Get<IAuthTokenService>();
        string Token((User User, string Password) who) => tokens.MultiLogin(new LoginRequest
        {
            Login = who.User.Login, Password = who.Password, DeviceId = Guid.NewGuid().ToString(), Ip = "127.0.0.1"
        }).AuthToken;
        // Kept so the same token can also be put into the chat message below.
        var annaToken = Token(anna);
        await using var a = await Socket.Open(_host, annaToken);
        await using var b = await Socket.Open(_host, Token(boris));
        await a.Next(1);
        await b.Next(1);

        await a.Send(new { RequestId = "m1", Type = 4, Auth = new { ClientToken = annaToken }, Message = new { ChatId = room, Text = "Hello" } });
        var received = await b.Next(7);
        Assert.Equal("Hello", (string)received["Message"]["Text"]);
        // The message sent with an Auth block reaches the other member with Auth as JSON null, so
        // the sender's token is not passed on.
        Assert.Equal(JTokenType.Null, received["Auth"].Type);
    }
}
