/*
 * Exercises the document part of the storage API end to end: directories, documents and their
 * versions, sharing levels, password and expiring links, short links, favorites, reactions,
 * WebDAV, name search and the editor callback. Each test makes fresh callers through NewCaller. A
 * Caller holds its own client, user and Basic header and adds that header to every request it
 * sends. Most tests start from MyDocuments, which finds the user's root folder, then build folders
 * and upload files beneath it. The last test runs on a second host, SignedApiHost, whose settings
 * decorator supplies a known document server secret, so that a signed callback can be built with
 * that host's JWT manager.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Api.Host;
using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.UserQuotas;
using TORTELIO.Storage.Server.Dal.UserQuotas.Entities;
using TORTELIO.Storage.Server.Services.Documents;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// The document jobs through the host's HTTP routes: directories, documents, sharing, links,
/// favorites and reactions, WebDAV and the name search, each on the users' own folders and files.
/// </summary>
[Collection("api")]
public sealed class DocumentJobsTests
{
    readonly ApiHost _host;

    public DocumentJobsTests(ApiHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Request helper bound to one user; User is kept so tests can pass its Id and CustomerId to
    /// other calls.
    /// </summary>
    sealed class Caller
    {
        public HttpClient Client;
        public User User;
        public AuthenticationHeaderValue Auth;

        /// <summary>
        /// A body object is serialized to JSON and replaces any content given; content is meant for
        /// raw bodies such as WebDAV PUT. The response comes back unchecked, so callers can assert
        /// on refusals.
        /// </summary>
        public async Task<HttpResponseMessage> Send(HttpMethod method, string url, object body = null, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            if (body != null)
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            request.Headers.Authorization = Auth;
            return await Client.SendAsync(request);
        }

        /// <summary>
        /// Fails the test on any non-success status, with url, status and body in the message, then
        /// parses the body, so it suits only routes that answer with JSON.
        /// </summary>
        public async Task<JToken> Json(HttpMethod method, string url, object body = null)
        {
            var answer = await Send(method, url, body);
            var text = await answer.Content.ReadAsStringAsync();
            Assert.True(answer.IsSuccessStatusCode, url + " " + answer.StatusCode + " " + text);
            return JToken.Parse(text);
        }

        /// <summary>
        /// The first call's answer is ignored. The root is the entry with Type 3 in the directory
        /// list read after it, and First throws if there is none.
        /// </summary>
        public async Task<long> MyDocuments()
        {
            await Send(HttpMethod.Get, "/api/v1/DocumentDirectory/CopyPattern");
            return (long)(await Json(HttpMethod.Get, "/api/v1/DocumentDirectory/Get")).First(x => (int)x["Type"] == 3)["Id"];
        }

        /// <summary>
        /// Folders are made with Type 4; the route refuses Type 3 under a parent, as the
        /// directories test checks.
        /// </summary>
        public async Task<long> Folder(long parentId, string name) =>
            (long)(await Json(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory", new { ParentId = parentId, Name = name, Type = 4 }))["Id"];

        /// <summary>
        /// The text goes as a multipart file under the field name upload, with the target directory
        /// in the Directories header; a DocumentId header makes the upload a new version of that
        /// document, as the versions test shows.
        /// </summary>
        public async Task<HttpResponseMessage> Upload(long directoryId, string name, string text, long? documentId = null)
        {
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(text), "upload", name);
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Documents/Upload") { Content = form };
            request.Headers.Authorization = Auth;
            request.Headers.Add("Directories", directoryId.ToString());
            if (documentId != null)
                request.Headers.Add("DocumentId", documentId.ToString());
            return await Client.SendAsync(request);
        }

        public async Task<long> Document(long directoryId, string name, string text)
        {
            var answer = await Upload(directoryId, name, text);
            // Requires 200, so tests that expect a refusal call Upload instead.
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // The answer is a JSON array of uploaded documents; the first one's Id is returned.
            return (long)JArray.Parse(await answer.Content.ReadAsStringAsync())[0]["Id"];
        }
    }

    Caller NewCaller()
    {
        var (user, password) = _host.NewUser();
        // A new user on the host and a caller that signs every request as that user.
        return new Caller { Client = _host.Client(), User = user, Auth = ApiHost.Basic(user.Login, password) };
    }

    /// <summary>
    /// Collects the Id of each item of a JSON array, in order.
    /// </summary>
    static long[] Ids(JToken items) => items.Select(x => (long)x["Id"]).ToArray();

    [Fact]
    public async Task Directories_are_made_renamed_copied_deleted_to_trash_restored_and_listed()
    {
        var anna = NewCaller();
        var root = await anna.MyDocuments();
        var projects = await anna.Folder(root, "Projects");
        var archive = await anna.Folder(root, "Archive");
        var q1 = await anna.Folder(projects, "Q1");

        // A second folder with the same name under the same parent is refused with 409.
        var duplicate = await anna.Send(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory", new { ParentId = root, Name = "Projects", Type = 4 });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);
        // Type 3, the type of the root that MyDocuments finds, is refused under a parent with 400.
        var rootType = await anna.Send(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory", new { ParentId = root, Name = "X", Type = 3 });
        Assert.Equal(HttpStatusCode.BadRequest, rootType.StatusCode);

        // Rename is a GET with id and name in the query, and it returns the renamed directory.
        Assert.Equal("Old", (string)(await anna.Json(HttpMethod.Get, $"/api/v1/DocumentDirectory/Rename?id={archive}&name=Old"))["Name"]);
        // Copy answers with the new directory's id under a lowercase key; the copy of Projects
        // holds one subdirectory, the copied Q1.
        var copy = (long)(await anna.Json(HttpMethod.Post, "/api/v1/DocumentDirectory/Copy", new { Ids = new[] { projects }, ToDirectoryId = archive }))["id"];
        Assert.Single(await anna.Json(HttpMethod.Get, $"/api/v1/DocumentDirectory/GetSubDirectory?id={copy}"));
        // Copying a folder into its own child is refused with 400.
        var intoItself = await anna.Send(HttpMethod.Post, "/api/v1/DocumentDirectory/Copy", new { Ids = new[] { projects }, ToDirectoryId = q1 });
        Assert.Equal(HttpStatusCode.BadRequest, intoItself.StatusCode);

        // Delete takes the folder out of its parent's listing; Restore with its id brings it back
        // under the same parent.
        await anna.Json(HttpMethod.Delete, $"/api/v1/DocumentDirectory/Delete?id={archive}");
        Assert.DoesNotContain(archive, Ids(await anna.Json(HttpMethod.Get, $"/api/v1/DocumentDirectory/GetSubDirectory?id={root}")));
        await anna.Json(HttpMethod.Post, "/api/v1/DocumentDirectory/Restore", new { Ids = new[] { archive } });
        Assert.Contains(archive, Ids(await anna.Json(HttpMethod.Get, $"/api/v1/DocumentDirectory/GetSubDirectory?id={root}")));

        await anna.Document(q1, "b.txt", "bb");
        await anna.Document(q1, "a.txt", "a");
        // Page size 1, sorted by name with SortOrder 0: TotalCount still counts both files, and
        // the single item is a.txt, so 0 sorts ascending.
        var page = await anna.Json(HttpMethod.Post, "/api/v1/DocumentDirectory/GetDocuments", new { Id = q1, Size = 1, Offset = 0, SortField = "Name", SortOrder = 0 });
        Assert.Equal(2, (int)page["TotalCount"]);
        Assert.Equal("a.txt", (string)page["Items"].Single()["Name"]);

        var stranger = NewCaller();
        // A user with no rights on the folder is refused with 406 when adding a folder into it.
        Assert.Equal(HttpStatusCode.NotAcceptable,
            (await stranger.Send(HttpMethod.Post, "/api/v1/DocumentDirectory/AddSubDirectory", new { ParentId = projects, Name = "In", Type = 4 })).StatusCode);
    }

    [Fact]
    public async Task Documents_are_uploaded_versioned_downloaded_renamed_copied_deleted_restored_and_held_to_the_quota()
    {
        var anna = NewCaller();
        var root = await anna.MyDocuments();
        var folder = await anna.Folder(root, "Docs");
        var other = await anna.Folder(root, "Other");
        var report = await anna.Document(folder, "report.txt", "version one");
        await anna.Document(folder, "budget.csv", "1;2");

        // Uploading under the same name with the document's id adds a version: Versions then lists
        // two, and Download without fileId gives the newest.
        Assert.Equal(HttpStatusCode.OK, (await anna.Upload(folder, "report.txt", "version two", report)).StatusCode);
        var versions = await anna.Json(HttpMethod.Get, $"/api/v1/Documents/Versions?id={report}");
        Assert.Equal(2, versions.Count());
        Assert.Equal("version two", await (await anna.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={report}")).Content.ReadAsStringAsync());
        // The version whose IsCurrent is false holds the first upload, and its FileId selects that
        // content.
        var first = (long)versions.First(x => !(bool)x["IsCurrent"])["FileId"];
        Assert.Equal("version one", await (await anna.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={report}&fileId={first}")).Content.ReadAsStringAsync());

        // Renaming to a name that another document in the folder has is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await anna.Send(HttpMethod.Get, $"/api/v1/Documents/Rename?id={report}&name=budget.csv")).StatusCode);
        Assert.Equal("final.txt", (string)(await anna.Json(HttpMethod.Get, $"/api/v1/Documents/Rename?id={report}&name=final.txt"))["Name"]);
        // Copy returns an array; the copy carries the current version's content.
        var copy = (long)(await anna.Json(HttpMethod.Post, "/api/v1/Documents/Copy", new { Ids = new[] { report }, ToDirectoryId = other }))[0]["Id"];
        Assert.Equal("version two", await (await anna.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={copy}")).Content.ReadAsStringAsync());

        // After the delete the target folder counts no documents; Restore then puts the copy in
        // the root folder, not in the folder it was deleted from.
        await anna.Json(HttpMethod.Delete, $"/api/v1/Documents?id={copy}");
        Assert.Equal(0, (int)(await anna.Json(HttpMethod.Post, "/api/v1/DocumentDirectory/GetDocuments", new { Id = other }))["TotalCount"]);
        await anna.Json(HttpMethod.Post, "/api/v1/Documents/Restore", new { Ids = new[] { copy } });
        Assert.Equal(root, (long)(await anna.Json(HttpMethod.Get, $"/api/v1/Documents?id={copy}"))["DirectoryId"]);

        // A user with no share on the document is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await NewCaller().Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={report}")).StatusCode);

        var quotas = _host.Get<IUserQuotasRepository>();
        // A quota of size 1 for the customer plus metrics giving the user 100 used makes the next
        // upload fail with 416.
        var quota = quotas.Add(new UserQuota { CustomerId = anna.User.CustomerId, Name = ApiHost.Unique("quota"), Size = 1 });
        quotas.AddMetrics(new UserMetrics { UserId = anna.User.Id, QuotaId = quota.Id, UsedMemory = 100 });
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await anna.Upload(folder, "more.txt", "over")).StatusCode);
    }

    [Fact]
    public async Task Shared_document_lets_the_other_user_do_only_what_the_level_allows()
    {
        var anna = NewCaller();
        var boris = NewCaller();
        var folder = await anna.Folder(await anna.MyDocuments(), "Shared");
        var document = await anna.Document(folder, "plan.txt", "plan");

        // Before sharing, the second user's download is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await boris.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={document}")).StatusCode);
        // Share Type 0 allows the download, but rename is still refused with 403.
        await anna.Json(HttpMethod.Post, "/api/v1/Share", new { Ids = new[] { document }, UserIds = new[] { boris.User.Id }, EntityType = 2, Type = 0 });
        Assert.Equal("plan", await (await boris.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={document}")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await boris.Send(HttpMethod.Get, $"/api/v1/Documents/Rename?id={document}&name=mine.txt")).StatusCode);

        // Sharing again with Type 4 lets the second user rename; delete and passing the document
        // on with a share of its own are still refused.
        await anna.Json(HttpMethod.Post, "/api/v1/Share", new { Ids = new[] { document }, UserIds = new[] { boris.User.Id }, EntityType = 2, Type = 4 });
        Assert.Equal("mine.txt", (string)(await boris.Json(HttpMethod.Get, $"/api/v1/Documents/Rename?id={document}&name=mine.txt"))["Name"]);
        Assert.Equal(HttpStatusCode.Forbidden, (await boris.Send(HttpMethod.Delete, $"/api/v1/Documents?id={document}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await boris.Send(HttpMethod.Post, "/api/v1/Documents/Share",
            new { Ids = new[] { document }, ToUserIds = new[] { anna.User.Id }, AccessType = 512 })).StatusCode);
    }

    [Fact]
    public async Task Link_with_a_password_opens_anonymously_and_refuses_no_or_a_wrong_password_and_an_expired_one()
    {
        var anna = NewCaller();
        var folder = await anna.Folder(await anna.MyDocuments(), "Links");
        var document = await anna.Document(folder, "public.txt", "for everyone");
        // A client without an authorization header plays the outside visitor.
        var anonymous = _host.Client();

        // A one-day link protected by a password; the Uid is all the visitor has.
        var uid = (string)(await anna.Json(HttpMethod.Get, $"/api/v1/Link/Generate?id={document}&lifeTime=Day&password=s3cret"))["Uid"];
        // Without the password or with a wrong one the link answers 403, while its Info route
        // answers 406 for a wrong one.
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync($"/api/v1/Link?uid={uid}")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.GetAsync($"/api/v1/Link?uid={uid}&password=wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.NotAcceptable, (await anonymous.GetAsync($"/api/v1/Link/Info?uid={uid}&password=wrong")).StatusCode);
        // With the right password the link returns the file content, and Info returns the link
        // record with the document as EntityId.
        Assert.Equal("for everyone", await anonymous.GetStringAsync($"/api/v1/Link?uid={uid}&password=s3cret"));
        Assert.Equal(document, (long)JObject.Parse(await anonymous.GetStringAsync($"/api/v1/Link/Info?uid={uid}&password=s3cret"))["link"]["EntityId"]);

        // An expiration date in the past makes the link answer 404.
        var expired = (string)(await anna.Json(HttpMethod.Get, $"/api/v1/Link/Generate?id={document}&lifeTime=TimeLimit&expirationDate=2020-01-01T00:00:00Z"))["Uid"];
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync($"/api/v1/Link?uid={expired}")).StatusCode);

        // A short link stores the full link url; reading it returns a page that contains the long
        // link's Uid.
        var shortLink = await anna.Json(HttpMethod.Post, "/api/v1/ShortLink", new { EntityId = document, EntityType = 2, Url = "http://127.0.0.1/api/v1/Link?uid=" + uid });
        var page = await (await anna.Send(HttpMethod.Get, "/api/v1/ShortLink?uid=" + (string)shortLink["Uid"])).Content.ReadAsStringAsync();
        Assert.Contains(uid, page);
        // Another user asking for the document's short link is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await NewCaller().Send(HttpMethod.Get, $"/api/v1/ShortLink/Entity?entityType=2&entityId={document}")).StatusCode);
    }

    [Fact]
    public async Task Favorites_and_reactions_are_kept_per_user_on_readable_documents_only()
    {
        var anna = NewCaller();
        var boris = NewCaller();
        var folder = await anna.Folder(await anna.MyDocuments(), "Fav");
        var first = await anna.Document(folder, "one.txt", "1");
        var second = await anna.Document(folder, "two.txt", "2");

        // Add takes a list of ids and answers true; with a single EntityId on a document the
        // caller cannot read, it answers false rather than an error status.
        Assert.True((bool)await anna.Json(HttpMethod.Post, "/api/v1/Favorites/Add", new { EntityIds = new[] { first, second }, Type = 1 }));
        Assert.False((bool)await boris.Json(HttpMethod.Post, "/api/v1/Favorites/Add", new { EntityId = first, Type = 1 }));
        await anna.Json(HttpMethod.Post, "/api/v1/Favorites/Delete", new { EntityId = second, Type = 1 });
        // Only the first remains, and the other user's list stays empty, so favorites are kept per
        // user.
        Assert.Equal(new[] { first }, (await anna.Json(HttpMethod.Get, "/api/v1/Favorites/Get?type=1")).Select(x => (long)x["EntityId"]).ToArray());
        Assert.Empty(await boris.Json(HttpMethod.Get, "/api/v1/Favorites"));

        // After the first document is shared, both users react to it with type 1.
        await anna.Json(HttpMethod.Post, "/api/v1/Share", new { Ids = new[] { first }, UserIds = new[] { boris.User.Id }, EntityType = 2, Type = 0 });
        await anna.Json(HttpMethod.Put, $"/api/v1/UserReaction?entityType=Document&entityId={first}&type=1");
        await boris.Json(HttpMethod.Put, $"/api/v1/UserReaction?entityType=Document&entityId={first}&type=1");
        // A reaction on the unshared second document answers 204 instead of a JSON body.
        Assert.Equal(HttpStatusCode.NoContent, (await boris.Send(HttpMethod.Put, $"/api/v1/UserReaction?entityType=Document&entityId={second}&type=1")).StatusCode);
        var counters = await anna.Json(HttpMethod.Get, $"/api/v1/UserReaction?entityType=Document&entityId={first}");
        // One counter for the type, counting both users' reactions: 2.
        Assert.Equal(2, (int)counters.Single()["Count"]);
        // The User route returns only the caller's own reaction.
        Assert.Equal(boris.User.Id, (long)(await boris.Json(HttpMethod.Get, $"/api/v1/UserReaction/User?entityType=Document&entityId={first}")).Single()["UserId"]);
    }

    [Fact]
    public async Task WebDav_lists_gets_and_puts_files_under_the_users_folders()
    {
        var anna = NewCaller();
        var name = ApiHost.Unique("dav");
        var folder = await anna.Folder(await anna.MyDocuments(), name);
        await anna.Document(folder, "read.txt", "from upload");
        // WebDAV paths start with the URL-escaped name of the root folder, then the folder's name,
        // so the test folder is addressed by names rather than ids.
        var path = "/api/v1/WebDav/" + Uri.EscapeDataString("Мои документы") + "/" + name + "/";

        // A raw byte body, not JSON, is put as note.txt, and the answer is 201.
        var put = await anna.Send(HttpMethod.Put, path + "note.txt", content: new ByteArrayContent(Encoding.UTF8.GetBytes("from dav")));
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        // PROPFIND on the folder lists files added by upload and by WebDAV alike.
        var listing = await (await anna.Send(new HttpMethod("PROPFIND"), path)).Content.ReadAsStringAsync();
        Assert.Contains("<d:displayname>read.txt</d:displayname>", listing);
        Assert.Contains("<d:displayname>note.txt</d:displayname>", listing);
        Assert.Equal("from dav", await (await anna.Send(HttpMethod.Get, path + "note.txt")).Content.ReadAsStringAsync());
        Assert.Equal("from upload", await (await anna.Send(HttpMethod.Get, path + "read.txt")).Content.ReadAsStringAsync());
        // PROPFIND on a single file returns its href under the folder path.
        var file = await (await anna.Send(new HttpMethod("PROPFIND"), path + "read.txt")).Content.ReadAsStringAsync();
        Assert.Contains("/" + name + "/read.txt</d:href>", file);
        // a file named as a folder above it
        await anna.Folder(folder, "inner");
        // The file in inner has the same name as the folder above inner, so PUT and GET must
        // resolve the path to the file, not to that folder.
        Assert.Equal(HttpStatusCode.Created, (await anna.Send(HttpMethod.Put, path + "inner/" + name, content: new ByteArrayContent(Encoding.UTF8.GetBytes("same name")))).StatusCode);
        Assert.Equal("same name", await (await anna.Send(HttpMethod.Get, path + "inner/" + name)).Content.ReadAsStringAsync());

        // A missing file is reported as a 207 whose body holds a 404 status, not as a plain 404
        // answer.
        var missing = await anna.Send(HttpMethod.Get, path + "missing.txt");
        Assert.Equal(HttpStatusCode.MultiStatus, missing.StatusCode);
        Assert.Contains("404 Not Found", await missing.Content.ReadAsStringAsync());
        // Without authorization PROPFIND answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Client().SendAsync(new HttpRequestMessage(new HttpMethod("PROPFIND"), path))).StatusCode);
    }

    [Fact]
    public async Task Search_by_name_finds_the_users_documents_and_folders_only()
    {
        var anna = NewCaller();
        // The word must occur in no other names, since the search has to return exactly one
        // document and one folder.
        var word = ApiHost.Unique("memo");
        var folder = await anna.Folder(await anna.MyDocuments(), word + "-folder");
        var document = await anna.Document(folder, word + ".txt", "text");

        var found = await anna.Json(HttpMethod.Get, $"/api/v1/DocumentDirectory/Search?text={word}");
        Assert.Equal(new[] { document }, Ids(found["Documents"]["Data"]));
        Assert.Equal(new[] { folder }, Ids(found["Directories"]["Data"]));
        // Another user searching the same word finds no documents.
        Assert.Empty(Ids((await NewCaller().Json(HttpMethod.Get, $"/api/v1/DocumentDirectory/Search?text={word}"))["Documents"]["Data"]));
    }

    [Fact]
    public async Task Short_link_opens_for_a_recipient_who_is_not_signed_in()
    {
        var anna = NewCaller();
        var document = await anna.Document(await anna.Folder(await anna.MyDocuments(), "Short"), "short.txt", "short");
        var uid = (string)(await anna.Json(HttpMethod.Get, $"/api/v1/Link/Generate?id={document}&lifeTime=Day"))["Uid"];
        var shortLink = await anna.Json(HttpMethod.Post, "/api/v1/ShortLink", new { EntityId = document, EntityType = 2, Url = "http://127.0.0.1/api/v1/Link?uid=" + uid });
        // A client with no authorization opens the short link and gets a page that contains the
        // long link's Uid.
        Assert.Contains(uid, await _host.Client().GetStringAsync("/api/v1/ShortLink?uid=" + (string)shortLink["Uid"]));
    }

    /// <summary>The storage API host with the document server's secret among its message settings.</summary>
    sealed class SignedApiHost : WebApplicationFactory<Program>
    {
        /// <summary>
        /// Registers a decorator on IMessageSettingsService in the Autofac container before the
        /// host is built, so every resolved settings service goes through DocumentServerSecret.
        /// </summary>
        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureContainer<ContainerBuilder>(container =>
                container.RegisterDecorator<IMessageSettingsService>((_, _, inner) => new DocumentServerSecret(inner)));
            return base.CreateHost(builder);
        }
    }

    sealed class DocumentServerSecret(IMessageSettingsService inner) : IMessageSettingsService
    {
        /// <summary>
        /// Only GetDefault for the document server secret key is answered here, with a fixed value;
        /// every other call and key passes to the wrapped service unchanged.
        /// </summary>
        public string GetDefault(string key, string def) => key == "files.docservice.secret" ? "docservice-test-secret" : inner.GetDefault(key, def);
        public string Get(string key, string lang) => inner.Get(key, lang);
        public string Get(string key) => inner.Get(key);
        public void Add(string key, string value, string lang) => inner.Add(key, value, lang);
        public List<MessageSettingsData> Get(IEnumerable<string> keys) => inner.Get(keys);
        public void Refresh() => inner.Refresh();
        public void Delete(string key, string lang) => inner.Delete(key, lang);
    }

    [Fact]
    public async Task Editor_callback_saves_the_edited_document_only_when_the_document_server_signed_it()
    {
        var anna = NewCaller();
        var document = await anna.Document(await anna.Folder(await anna.MyDocuments(), "Edited"), "note.txt", "as uploaded");
        // The link Uid is the key that the callback body sends back.
        var uid = (string)(await anna.Json(HttpMethod.Get, $"/api/v1/Link/Generate?id={document}"))["Uid"];

        // The document server keeps the edited file at an address of its own.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var files = new HttpListener();
        files.Prefixes.Add($"http://127.0.0.1:{port}/");
        files.Start();
        // The background loop answers every request with the edited text, which is what the
        // callback's url downloads.
        _ = Task.Run(async () =>
        {
            while (files.IsListening)
            {
                var context = await files.GetContextAsync();
                var edited = Encoding.UTF8.GetBytes("as edited");
                await context.Response.OutputStream.WriteAsync(edited);
                context.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/edited.txt";

        // A separate host built from SignedApiHost, disposed when the test ends.
        await using var host = new SignedApiHost();
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
        // Every callback request carries X-Real-IP set to the loopback address.
        client.DefaultRequestHeaders.Add("X-Real-IP", "127.0.0.1");
        // Posts the body as JSON and returns the error field of the answer.
        async Task<int> Callback(object body) =>
            (int)JObject.Parse(await (await client.PostAsync("/api/v1/Documents/UploadCallback", new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync())["error"];

        // A plain body without a token is refused with error 1, and the document keeps its
        // uploaded content.
        Assert.Equal(1, await Callback(new { status = 2, key = uid, url }));
        Assert.Equal("as uploaded", await (await anna.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={document}")).Content.ReadAsStringAsync());

        // The same status, key and url, encoded by the JWT manager of the host whose settings
        // carry the secret.
        var token = host.Services.GetRequiredService<IJwtManager>().Encode(new Dictionary<string, object> { ["status"] = 2, ["key"] = uid, ["url"] = url });
        // A body holding only the token is accepted with error 0, and the document's content
        // becomes the edited text fetched from the url.
        Assert.Equal(0, await Callback(new { token }));
        Assert.Equal("as edited", await (await anna.Send(HttpMethod.Get, $"/api/v1/Documents/Download?id={document}")).Content.ReadAsStringAsync());
    }
}
