using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace TORTELIO.Pages.Tests;

/// <summary>Form authoring, sharing, public filling and page import, through the HTTP pipeline.</summary>
[Collection(nameof(PagesHost))]
public sealed class FormsTests(PagesHost host)
{
    /// <summary>
    /// One text step whose id "q1" is the key every submission answers under. The editor UI
    /// endpoint must return this exact string (see the authoring test), so any change in spacing or
    /// key order breaks that check.
    /// </summary>
    const string Steps = "{\"steps\":[{\"id\":\"q1\",\"title\":\"Name\",\"type\":\"text\"}]}";

    /// <summary>
    /// Creates a form in the caller's own workspace with Steps as both UI and editor config,
    /// asserts 201, and returns the new id as a string.
    /// </summary>
    static async Task<string> CreateFormAsync(HttpClient user, bool singleSubmission = false)
    {
        var response = await user.PostAsJsonAsync("v1/forms", new { name = "Survey", workspaceId = await user.WorkspaceAsync(), uiConfig = Steps, editorConfig = Steps, singleSubmissionOnly = singleSubmission });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.JsonAsync())["id"]!.ToString();
    }

    /// <summary>
    /// A form gets a public link only after it is made public. The returned token is what anonymous
    /// callers use under v1/public/form.
    /// </summary>
    static async Task<string> PublishAsync(HttpClient user, string formId)
    {
        Assert.True((await user.PatchAsync($"v1/forms/{formId}/public?isPublic=true", null)).IsSuccessStatusCode);
        return (await user.GetJsonAsync($"v1/forms/{formId}/public-link"))["publicToken"]!.ToString();
    }

    [Fact]
    public async Task Form_authoring_and_results()
    {
        var user = await host.SignInAsync("author");
        // Creation without workspaceId is a 400, so every other create passes one.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("v1/forms", new { name = "No workspace" })).StatusCode);
        var formId = await CreateFormAsync(user);
        Assert.True((await user.SendJsonAsync(HttpMethod.Patch, $"v1/forms/{formId}", new { name = "Survey 2" })).IsSuccessStatusCode);
        Assert.Equal("Survey 2", (await user.GetJsonAsync($"v1/forms/{formId}"))["name"]!.ToString());
        Assert.Equal(Steps, await user.GetStringAsync($"v1/forms/editor/{formId}/ui"));
        // The sort is sent in lower case and read back in upper case; an unknown value is a 400.
        Assert.Equal("NAME_DESC", (await (await user.SendJsonAsync(HttpMethod.Put, "v1/forms/preferences/private-list-sort", new { sort = "name_desc" })).JsonAsync())["sort"]!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await user.SendJsonAsync(HttpMethod.Put, "v1/forms/preferences/private-list-sort", new { sort = "bogus" })).StatusCode);

        var token = await PublishAsync(user, formId);
        // The anonymous client submits, and the results show that answer under the step id "q1".
        Assert.True((await host.Anonymous().PostAsJsonAsync($"v1/public/form/{token}/submit", new { data = new { q1 = "Alice" } })).IsSuccessStatusCode);
        var results = await user.GetJsonAsync($"v1/forms/{formId}/results");
        Assert.Equal("Alice", results["rows"]![0]!["data"]!["q1"]!.ToString());
        Assert.Equal(1, (int)(await user.GetJsonAsync($"v1/forms/{formId}/answers/overview"))["totalSubmissions"]);

        // Delete without ispermanent only moves the form to trash. It is restored before the
        // permanent delete, which answers with a different code.
        Assert.Equal("SUCCESS_FORM_MOVED_TO_TRASH", (await (await user.DeleteAsync($"v1/forms/{formId}")).JsonAsync())["code"]!.ToString());
        Assert.True((await user.PatchAsync($"v1/forms/{formId}/restore", null)).IsSuccessStatusCode);
        Assert.Equal("SUCCESS_FORM_DELETE", (await (await user.DeleteAsync($"v1/forms/{formId}?ispermanent=true")).JsonAsync())["code"]!.ToString());
    }

    [Fact]
    public async Task Answer_cards_name_the_signed_in_submitter()
    {
        var user = await host.SignInAsync("cardauthor");
        var formId = await CreateFormAsync(user);
        var token = await PublishAsync(user, formId);
        // The author submits with its own signed-in client, so the row records a submitter. The
        // answer card must show the same name the results show.
        Assert.True((await user.PostAsJsonAsync($"v1/public/form/{token}/submit", new { data = new { q1 = "Bob" } })).IsSuccessStatusCode);

        var name = (await user.GetJsonAsync($"v1/forms/{formId}/results"))["rows"]![0]!["submittedBy"]!["name"]!.ToString();
        var card = (await user.GetJsonAsync($"v1/forms/{formId}/answers/steps/q1"))["cards"]![0]!;
        Assert.Equal(name, card["meta"]!["user"]!["displayName"]!.ToString());
    }

    [Fact]
    public async Task Form_sharing()
    {
        var owner = await host.SignInAsync("formowner");
        var viewer = await host.SignInAsync("formviewer");
        var viewerId = await viewer.UserIdAsync();
        var formId = await CreateFormAsync(owner);
        // A grant without userId is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsJsonAsync($"v1/forms/{formId}/share/grant", new { role = "VIEW" })).StatusCode);
        Assert.True((await owner.PostAsJsonAsync($"v1/forms/{formId}/share/grant", new { userId = viewerId, role = "VIEW" })).IsSuccessStatusCode);
        Assert.Equal(formId, (await viewer.GetJsonAsync("v1/forms/root"))[0]!["id"]!.ToString());
        // VIEW may read but not rename. Raising the share to EDIT lets the same rename through,
        // and removing the share makes even a read a 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.SendJsonAsync(HttpMethod.Patch, $"v1/forms/{formId}", new { name = "x" })).StatusCode);
        Assert.True((await owner.SendJsonAsync(HttpMethod.Patch, $"v1/forms/{formId}/share/users/{viewerId}", new { role = "EDIT" })).IsSuccessStatusCode);
        Assert.True((await viewer.SendJsonAsync(HttpMethod.Patch, $"v1/forms/{formId}", new { name = "By viewer" })).IsSuccessStatusCode);
        Assert.True((await owner.DeleteAsync($"v1/forms/{formId}/share/users/{viewerId}")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync($"v1/forms/{formId}")).StatusCode);
    }

    [Fact]
    public async Task Public_form_single_submission_per_device()
    {
        var owner = await host.SignInAsync("publicform");
        var token = await PublishAsync(owner, await CreateFormAsync(owner, singleSubmission: true));
        var visitor = host.Anonymous();
        // Anonymous clients send no cookies on their own, so the device cookie goes in as a
        // header. A fresh Guid keeps each visitor a separate device for the single-submission
        // rule.
        visitor.DefaultRequestHeaders.Add("Cookie", "_DeviceUid=" + Guid.NewGuid());

        Assert.Equal("ALLOWED", (await visitor.GetJsonAsync($"v1/public/form/{token}"))["attemptStatus"]!.ToString());
        Assert.True((await visitor.PostAsync($"v1/public/form/{token}/start", null)).IsSuccessStatusCode);
        Assert.True((await visitor.PostAsJsonAsync($"v1/public/form/{token}/submit", new { data = new { q1 = "once" } })).IsSuccessStatusCode);
        // A second submit from the same device is a 409 with ERR_SINGLE_SUBMISSION.
        var again = await visitor.PostAsJsonAsync($"v1/public/form/{token}/submit", new { data = new { q1 = "twice" } });
        Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
        Assert.Equal("ERR_SINGLE_SUBMISSION", (await again.JsonAsync())["code"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await visitor.GetAsync("v1/public/form/no-such-token")).StatusCode);
    }

    [Fact]
    public async Task Timed_public_form_takes_answers_only_within_its_session()
    {
        var owner = await host.SignInAsync("timedform");
        // Created inline because CreateFormAsync sends no time-limit fields.
        var created = await owner.PostAsJsonAsync("v1/forms", new { name = "Quiz", workspaceId = await owner.WorkspaceAsync(), uiConfig = Steps, editorConfig = Steps, timeLimitEnabled = true, timeLimitSeconds = 60 });
        var token = await PublishAsync(owner, (await created.JsonAsync())["id"]!.ToString());
        var visitor = host.Anonymous();
        visitor.DefaultRequestHeaders.Add("Cookie", "_DeviceUid=" + Guid.NewGuid());

        // Without a sessionId the submit is refused with ERR_TIME_LIMIT. The sessionId from start
        // is accepted once; reusing it is a 409.
        var noSession = await visitor.PostAsJsonAsync($"v1/public/form/{token}/submit", new { data = new { q1 = "a" } });
        Assert.Equal("ERR_TIME_LIMIT", (await noSession.JsonAsync())["code"]!.ToString());
        var sessionId = (await (await visitor.PostAsync($"v1/public/form/{token}/start", null)).JsonAsync())["sessionId"]!.ToString();
        Assert.True((await visitor.PostAsJsonAsync($"v1/public/form/{token}/submit", new { sessionId, data = new { q1 = "a" } })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await visitor.PostAsJsonAsync($"v1/public/form/{token}/submit", new { sessionId, data = new { q1 = "b" } })).StatusCode);
    }

    [Fact]
    public async Task Import_zip_of_pages_builds_a_tree_with_its_images()
    {
        var user = await host.SignInAsync("importer");
        var workspace = await user.WorkspaceAsync();
        // leaveOpen is true so ToArray still works once the archive is disposed. Disposing the
        // archive is what writes the zip's central directory. Guide.html becomes the root page,
        // Guide/Install.html its child, and the image path is relative to the child's folder.
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            Write(archive, "Guide.html", "<html><head><title>Guide</title></head><body><p>Start</p></body></html>");
            Write(archive, "Guide/Install.html", "<html><body><p>Steps</p><img src=\"img/dot.png\"></body></html>");
            // The entry's bytes are not a real PNG, yet the import still counts it as one stored
            // asset.
            Write(archive, "Guide/img/dot.png", "png");
        }
        using var form = new MultipartFormDataContent { { new ByteArrayContent(zip.ToArray()), "file", "site.zip" } };
        var jobId = (await (await user.PostAsync($"v1/migration/pages/import-zip?workspaceId={workspace}", form)).JsonAsync())["jobId"]!.ToString();

        JToken job = null;
        // Polls at most 50 times, 200 ms apart (about 10 s), and stops early on DONE or FAILED.
        // The delay sits in the increment, so it runs after each fetch.
        for (var i = 0; i < 50 && job?["status"]?.ToString() is not ("DONE" or "FAILED"); i++, await Task.Delay(200))
            job = await user.GetJsonAsync($"v1/migration/import-jobs/{jobId}");
        Assert.Equal("DONE", job!["status"]!.ToString());
        // Two pages (Guide and Install) and one asset, the image.
        Assert.Equal(2, (int)job["pagesCreated"]);
        Assert.Equal(1, (int)job["assetsStored"]);
        var root = job["rootPageId"]!.ToString();
        // The root page title comes from the HTML title element.
        Assert.Equal("Guide", (await user.GetJsonAsync($"v1/pages/{root}"))["title"]!.ToString());
        var child = (await user.GetJsonAsync($"v1/pages/{root}/children"))[0]!["pageId"]!.ToString();
        // The relative img src has been rewritten to a stored-file URL.
        Assert.Contains("/v1/files/", (await user.GetJsonAsync($"v1/pages/{child}/content"))["html"]!.ToString());

        using var png = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1 }), "file", "dot.png" } };
        // A lone PNG sent to the non-zip import endpoint is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsync($"v1/migration/pages/import?workspaceId={workspace}", png)).StatusCode);
        var other = await host.SignInAsync("otherimporter");
        // Another user asking for this job gets 404, not 403.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"v1/migration/import-jobs/{jobId}")).StatusCode);
    }

    /// <summary>
    /// In Create mode a ZipArchive lets only one entry be open at a time. Disposing the writer
    /// closes this entry before the next CreateEntry.
    /// </summary>
    static void Write(ZipArchive archive, string name, string text)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }
}
