using System.Net;
using System.Text;
using MailKit.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Auth;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// A mail attachment opened in the document editor through the host's routes: a draft with an
/// attachment of a user whose customer's mail server is the dovecot that setup.sh starts.
/// </summary>
[Collection("api")]
public sealed class MailAttachmentJobsTests
{
    const string Mailbox = "mailtest@mail.test";
    const string MailboxPassword = "mailtest-secret";

    readonly ApiHost _host;

    public MailAttachmentJobsTests(ApiHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Attachment_rights_name_the_user_by_surname_and_address()
    {
        var (user, password) = _host.NewUser();
        var roles = _host.Get<IRoleService>();
        _host.Get<IRoleRepository>().AddUserRole(user.Id, roles.GetByCustomer(new List<int> { user.CustomerId }).Where(x => x.Type == RoleType.Admin).Select(x => x.Id));
        roles.ResetUserCache(user.Id);
        var client = _host.Client();
        client.DefaultRequestHeaders.Authorization = ApiHost.Basic(user.Login, password);
        await Json(await Post(client, "/api/v1/EmailServer/Save", new
        {
            name = "dovecot", customerId = user.CustomerId, domains = "mail.test", imapServer = "127.0.0.1", imapPort = 143,
            imapConnectionType = (int)SecureSocketOptions.None, smtpServer = "127.0.0.1", smtpPort = 2525
        }));
        await Json(await Post(client, "/api/v1/Email/SaveExistsUserEmail", new { email = Mailbox, password = MailboxPassword }));
        var attachment = new { fileName = "notes.txt", mimeType = "text/plain", base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("notes")) };
        var draft = await Json(await Post(client, "/api/v1/Email/SaveDraft", new { to = new[] { "boris@mail.test" }, subject = ApiHost.Unique("Notes "), body = "See attached", attachments = new[] { attachment } }));
        var opened = await Json(await client.GetAsync($"/api/v1/Email/GetMessage?id={draft["Id"]}"));
        var id = (long)Assert.Single(opened["Attachments"])["Id"];

        var rights = await Json(await client.GetAsync($"/api/v1/EmailAttachment/GetRights?id={id}"));
        Assert.Equal(user.Id, (long)rights["user"]["id"]);
        Assert.Equal(user.Login, (string)rights["user"]["firstname"]);
        Assert.Equal("Ivanova", (string)rights["user"]["lastname"]);
        Assert.Equal(user.Email, (string)rights["user"]["email"]);
        Assert.Equal("notes.txt", (string)rights["documentView"]["fileName"]);
    }

    static Task<HttpResponseMessage> Post(HttpClient client, string path, object body) =>
        client.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

    static async Task<JToken> Json(HttpResponseMessage answer)
    {
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.StatusCode == HttpStatusCode.OK, text);
        return JToken.Parse(text);
    }
}
