/*
 * End-to-end checks of the pages service through its HTTP pipeline, with clients from the shared
 * PagesHost: anonymous ones and ones signed in under a login. Each test signs in under its own
 * login, so its users, workspaces and pages stay apart from those of other tests. The tests cover
 * sign-in, health and module switches, then pages with their editing, trash, archive, sharing,
 * publishing, PIN, versions and PDF, and then favorites, templates, files and user profiles. Two
 * tests take services straight from the host's provider: the conversion source store, and the unit
 * of work with the page repository.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Pages.Dal;
using TORTELIO.Pages.Dal.Pages;

namespace TORTELIO.Pages.Tests;

/// <summary>Sign-in, health and the page jobs, through the host's HTTP pipeline.</summary>
[Collection(nameof(PagesHost))]
public sealed class PagesTests(PagesHost host)
{
    [Fact]
    public async Task Login_redirects_by_session_and_private_routes_need_one()
    {
        var anonymous = host.Anonymous();
        // Without a session, authorize is redirected to the portal login with a return address.
        var toLogin = await anonymous.GetAsync("oauth2/authorize");
        Assert.Equal(HttpStatusCode.Redirect, toLogin.StatusCode);
        Assert.StartsWith(host.PortalUrl + "/login?returnUrl=", toLogin.Headers.Location!.ToString());
        // A private API route answers 401, and its JSON body repeats the code under status.
        var unauthorized = await anonymous.GetAsync("v1/pages/favorites");
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
        Assert.Equal(401, (int)(await unauthorized.JsonAsync())["status"]);

        var user = await host.SignInAsync("login");
        // With a session, authorize is redirected to the site root instead of the login.
        var home = await user.GetAsync("oauth2");
        Assert.Equal("/", home.Headers.Location!.ToString());
        Assert.Equal("All is fine MZ", await user.GetStringAsync("v1/registers"));
        var logout = await user.GetAsync("v1/logout");
        // Logout clears the refresh_token cookie by sending it with an empty value.
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), c => c.StartsWith("refresh_token=;", StringComparison.Ordinal));
    }

    [Fact]
    public async Task Health_and_info_answer_without_a_session()
    {
        var anonymous = host.Anonymous();
        // Readiness and info answer without a session; info is an empty JSON object.
        Assert.Equal("UP", (await anonymous.GetJsonAsync("actuator/health/readiness"))["status"]!.ToString());
        Assert.Empty((JObject)await anonymous.GetJsonAsync("actuator/info"));
    }

    [Fact]
    public async Task Module_switched_off_in_the_portal_closes_its_routes()
    {
        // The second argument sets this user's module switches in the portal: pages on, forms off,
        // so forms routes answer 403 while pages routes stay open.
        var user = await host.SignInAsync("noforms", new { pages = true, forms = false });
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("v1/forms")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("v1/pages/favorites")).StatusCode);
    }

    [Fact]
    public async Task Page_tree_and_editing()
    {
        var user = await host.SignInAsync("editor");
        var workspace = await user.WorkspaceAsync();
        // The content holds a script element that must not come back when the content is read.
        var pageId = await user.CreatePageAsync(new { title = "Plan", workspaceId = workspace, content = new { html = "<p>Hi<script>x()</script></p>" } });
        // The child is created under the page by parentId.
        var childId = await user.CreatePageAsync(new { title = "Child", parentId = pageId });

        // The children list of the page has the child first.
        Assert.Equal(childId, (await user.GetJsonAsync($"v1/pages/{pageId}/children"))[0]!["pageId"]!.ToString());
        // Read back, the content is <p>Hi</p>: the script element and its text are gone.
        Assert.Equal("<p>Hi</p>", (await user.GetJsonAsync($"v1/pages/{pageId}/content"))["html"]!.ToString());
        Assert.True((await user.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/title", new { title = "Plan 2" })).IsSuccessStatusCode);
        // An empty title is refused with 400 and error code ERR52.
        var empty = await user.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/title", new { title = "" });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("ERR52", (await empty.JsonAsync())["code"]!.ToString());
        await user.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/settings", new { pageSettings = new { fullWidth = true } });
        Assert.True((bool)(await user.GetJsonAsync($"v1/pages/{pageId}/settings"))["fullWidth"]);
        var page = await user.GetJsonAsync($"v1/pages/{pageId}");
        Assert.Equal("Plan 2", page["title"]!.ToString());
        // The page's creator is reported with the effective role OWNER.
        Assert.Equal("OWNER", page["effectiveRole"]!.ToString());
        // The search finds the page by its new title "plan 2", written lower-case.
        var found = await user.GetJsonAsync($"v1/pages/search?workspace={workspace}&query=plan 2");
        Assert.Equal(pageId, found["pages"]![0]!["id"]!.ToString());
    }

    [Fact]
    public async Task Page_lifecycle_trash_archive_duplicate_move()
    {
        var user = await host.SignInAsync("lifecycle");
        var workspace = await user.WorkspaceAsync();
        var pageId = await user.CreatePageAsync(new { title = "Source", workspaceId = workspace });
        // Duplicate answers 201 and gives the new page id under value.
        var copy = await user.PostAsync($"v1/pages/{pageId}/duplicate", null);
        Assert.Equal(HttpStatusCode.Created, copy.StatusCode);
        var copyId = (await copy.JsonAsync())["value"]!.ToString();
        // Moving the copy under the source at order 0 makes the source its parent.
        Assert.True((await user.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{copyId}/move", new { parentId = pageId, order = 0 })).IsSuccessStatusCode);
        Assert.Equal(pageId, (await user.GetJsonAsync($"v1/pages/{copyId}"))["parentId"]!.ToString());

        // An archived page refuses a title edit with 409 until it is restored from the archive.
        Assert.True((await user.PatchAsync($"v1/pages/{copyId}/archive", null)).IsSuccessStatusCode);
        var archivedEdit = await user.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{copyId}/title", new { title = "x" });
        Assert.Equal(HttpStatusCode.Conflict, archivedEdit.StatusCode);
        Assert.True((await user.PatchAsync($"v1/pages/{copyId}/archive/restore", null)).IsSuccessStatusCode);

        // A soft delete puts the copy first in the workspace trash; restore brings it back, and a
        // permanent delete then makes the page answer 404.
        Assert.True((await user.DeleteAsync($"v1/pages/{copyId}/soft")).IsSuccessStatusCode);
        Assert.Equal(copyId, (await user.GetJsonAsync($"v1/pages/trash?workspaceId={workspace}"))["pages"]![0]!["id"]!.ToString());
        Assert.True((await user.PatchAsync($"v1/pages/{copyId}/restore", null)).IsSuccessStatusCode);
        Assert.True((await user.DeleteAsync($"v1/pages/{copyId}?ispermanent=true")).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"v1/pages/{copyId}")).StatusCode);
    }

    [Fact]
    public async Task Trash_pages_by_item_offset()
    {
        var user = await host.SignInAsync("trashpager");
        var workspace = await user.WorkspaceAsync();
        // Three pages are created and each soft-deleted at once, so the trash holds three.
        foreach (var title in new[] { "One", "Two", "Three" })
            Assert.True((await user.DeleteAsync($"v1/pages/{await user.CreatePageAsync(new { title, workspaceId = workspace })}/soft")).IsSuccessStatusCode);

        // offset=2 with limit=2 leaves one of the three; the page reported, 1, equals offset over
        // limit, 2 / 2.
        var rest = await user.GetJsonAsync($"v1/pages/trash?workspaceId={workspace}&offset=2&limit=2");
        Assert.Single(rest["pages"]!);
        Assert.Equal((2, 1), ((int)rest["pagination"]!["offset"], (int)rest["pagination"]!["page"]));
    }

    [Fact]
    public async Task Page_sharing_roles_and_publishing()
    {
        var owner = await host.SignInAsync("sharer");
        var reader = await host.SignInAsync("reader");
        var readerId = await reader.UserIdAsync();
        var pageId = await owner.CreatePageAsync(new { title = "Shared", workspaceId = await owner.WorkspaceAsync() });

        // A role outside the known names gets 400; VIEW is accepted.
        var badRole = await owner.PostAsJsonAsync($"v1/pages/{pageId}/share/grant", new { userId = readerId, role = "BOSS" });
        Assert.Equal(HttpStatusCode.BadRequest, badRole.StatusCode);
        Assert.True((await owner.PostAsJsonAsync($"v1/pages/{pageId}/share/grant", new { userId = readerId, role = "VIEW" })).IsSuccessStatusCode);
        // The shared page shows in the reader's shared list and among the reader's root pages.
        Assert.Equal(pageId, (await reader.GetJsonAsync("v1/pages/me/shared"))[0]!["pageId"]!.ToString());
        Assert.Equal(pageId, (await reader.GetJsonAsync("v1/pages/root"))[0]!["pageId"]!.ToString());
        // With VIEW the reader gets 403 on a title edit; once raised to EDIT, the same kind of
        // edit passes.
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/title", new { title = "x" })).StatusCode);
        Assert.True((await owner.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/share/users/{readerId}", new { role = "EDIT" })).IsSuccessStatusCode);
        Assert.True((await reader.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/title", new { title = "Edited" })).IsSuccessStatusCode);
        // Two members are listed after the one grant.
        Assert.Equal(2, ((JArray)await owner.GetJsonAsync($"v1/pages/{pageId}/share/members")).Count);
        Assert.True((await owner.DeleteAsync($"v1/pages/{pageId}/share/users/{readerId}")).IsSuccessStatusCode);
        // With the grant removed, the reader gets 403 even when only reading the page.
        Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync($"v1/pages/{pageId}")).StatusCode);

        // Before publishing, the public route answers 404; after publishing with children, an
        // anonymous visitor reads the title the reader set.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Anonymous().GetAsync($"v1/public/pages/{pageId}")).StatusCode);
        Assert.True((await owner.PatchAsync($"v1/pages/{pageId}/public?isPublic=true&includeChildren=true", null)).IsSuccessStatusCode);
        Assert.Equal("Edited", (await host.Anonymous().GetJsonAsync($"v1/public/pages/{pageId}"))["document"]!["title"]!.ToString());
    }

    [Fact]
    public async Task Public_page_pin_locks_after_five_wrong_tries()
    {
        var owner = await host.SignInAsync("pin");
        var pageId = await owner.CreatePageAsync(new { title = "Secret", workspaceId = await owner.WorkspaceAsync(), content = new { html = "<p>hidden</p>" } });
        // The PIN is set before the page is published.
        Assert.True((await owner.PostAsync($"v1/pages/{pageId}/set-pin?pin=4321", null)).IsSuccessStatusCode);
        Assert.True((await owner.PatchAsync($"v1/pages/{pageId}/public?isPublic=true&includeChildren=false", null)).IsSuccessStatusCode);
        var visitor = host.Anonymous();

        // Without the PIN, the public document comes with empty content; with the right PIN the
        // HTML is shown.
        Assert.Empty((JObject)(await visitor.GetJsonAsync($"v1/public/pages/{pageId}"))["document"]!["content"]!);
        Assert.Equal("<p>hidden</p>", (await visitor.GetJsonAsync($"v1/public/pages/{pageId}?pin=4321"))["document"]!["content"]!["html"]!.ToString());
        // Each of four wrong PINs gets 400; the fifth wrong try gets 423, and from then on even
        // the right PIN gets 423.
        for (var i = 1; i <= 4; i++)
            Assert.Equal(HttpStatusCode.BadRequest, (await visitor.GetAsync($"v1/public/pages/{pageId}?pin=0000")).StatusCode);
        Assert.Equal((HttpStatusCode)423, (await visitor.GetAsync($"v1/public/pages/{pageId}?pin=0000")).StatusCode);
        Assert.Equal((HttpStatusCode)423, (await visitor.GetAsync($"v1/public/pages/{pageId}?pin=4321")).StatusCode);
    }

    [Fact]
    public async Task Page_versions_and_pdf_export()
    {
        var user = await host.SignInAsync("versions");
        var pageId = await user.CreatePageAsync(new { title = "Report", workspaceId = await user.WorkspaceAsync(), content = new { html = "<p>first</p>" } });
        // Changing the content adds a version, so there are two: the one from creation and this
        // one.
        await user.SendJsonAsync(HttpMethod.Patch, $"v1/pages/{pageId}/content", new { html = "<p>second</p>" });
        var versions = await user.GetJsonAsync($"v1/pages/{pageId}/versions");
        Assert.Equal(2, (int)versions["total"]);
        // The last item is the first version, as restoring it brings back <p>first</p>, so the
        // list runs newest first.
        var first = versions["items"]!.Last!["id"]!.ToString();
        Assert.True((await user.PostAsync($"v1/pages/{pageId}/versions/{first}/restore", null)).IsSuccessStatusCode);
        Assert.Equal("<p>first</p>", (await user.GetJsonAsync($"v1/pages/{pageId}/content"))["html"]!.ToString());
        // Copying a version answers 201.
        var copy = await user.PostAsync($"v1/pages/{pageId}/versions/{first}/copy", null);
        Assert.Equal(HttpStatusCode.Created, copy.StatusCode);

        var pdf = await user.GetAsync($"v1/pages/{pageId}/pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType!.MediaType);
        // The body starts with %PDF-, the header of a PDF file.
        Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync()));
        // A PDF for an unknown version id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await user.GetAsync($"v1/pages/{pageId}/versions/{Guid.NewGuid()}/pdf")).StatusCode);
    }

    [Fact]
    public async Task Conversion_source_is_served_once_by_token()
    {
        // The store is taken from the host's services to put a source in directly; Add gives a
        // token that expires after one minute.
        var store = (TORTELIO.Pages.Service.Conversion.IConversionSourceStore)host.Factory.Services.GetService(typeof(TORTELIO.Pages.Service.Conversion.IConversionSourceStore))!;
        var token = store.Add(new byte[] { 1, 2, 3 }, "a.html", TimeSpan.FromMinutes(1));
        // The token alone, without a session, serves the stored bytes.
        Assert.Equal(new byte[] { 1, 2, 3 }, await host.Anonymous().GetByteArrayAsync($"v1/conversion/source/{token}"));
        store.Remove(token);
        // Once the token is removed, it answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Anonymous().GetAsync($"v1/conversion/source/{token}")).StatusCode);
    }

    [Fact]
    public async Task Work_after_an_inner_transaction_is_dropped_is_not_kept()
    {
        var user = await host.SignInAsync("unitofwork");
        var pageId = await user.CreatePageAsync(new { title = "Kept", workspaceId = await user.WorkspaceAsync() });
        // The unit of work and the page repository come from the root provider, outside any
        // request.
        var unitOfWork = (IPagesUnitOfWork)host.Factory.Services.GetService(typeof(IPagesUnitOfWork))!;
        var pages = (IPageRepository)host.Factory.Services.GetService(typeof(IPageRepository))!;
        // The page is loaded and its title changed in memory only.
        var page = (await pages.GetByIdAsync(Guid.Parse(pageId)))!;
        page.Title = "Lost";
        // Opens an outer unit, opens and disposes an inner one without committing it, then runs
        // the work and commits the outer unit.
        async Task DropInnerThenAsync(Func<Task> work)
        {
            await using var outer = await unitOfWork.BeginAsync();
            await (await unitOfWork.BeginAsync()).DisposeAsync();
            await work();
            await outer.CommitAsync();
        }
        // The sequence throws InvalidOperationException both when the work writes directly and
        // when it writes in a fresh inner unit that it commits.
        await Assert.ThrowsAsync<InvalidOperationException>(() => DropInnerThenAsync(() => pages.UpdateAsync(page)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => DropInnerThenAsync(async () =>
        {
            await using var inner = await unitOfWork.BeginAsync();
            await pages.UpdateAsync(page);
            await inner.CommitAsync();
        }));
        // The title read back over HTTP is still Kept, so neither write of Lost was stored.
        Assert.Equal("Kept", (await user.GetJsonAsync($"v1/pages/{pageId}"))["title"]!.ToString());
    }

    [Fact]
    public async Task Favorites_add_list_remove()
    {
        var user = await host.SignInAsync("favorites");
        var pageId = await user.CreatePageAsync(new { title = "Fav", workspaceId = await user.WorkspaceAsync() });
        // The first add answers 204; adding the same page again gives ERR31, and a body without
        // pageId gives ERR28.
        Assert.Equal(HttpStatusCode.NoContent, (await user.PostAsJsonAsync("v1/favorites", new { pageId })).StatusCode);
        var twice = await user.PostAsJsonAsync("v1/favorites", new { pageId });
        Assert.Equal("ERR31", (await twice.JsonAsync())["code"]!.ToString());
        Assert.Equal("ERR28", (await (await user.PostAsJsonAsync("v1/favorites", new { })).JsonAsync())["code"]!.ToString());
        // The pages favorites route lists the page under id; after its removal with 204, the plain
        // favorites list is an empty array.
        Assert.Equal(pageId, (await user.GetJsonAsync("v1/pages/favorites"))[0]!["id"]!.ToString());
        Assert.Equal(HttpStatusCode.NoContent, (await user.DeleteAsync($"v1/favorites/{pageId}")).StatusCode);
        Assert.Empty((JArray)await user.GetJsonAsync("v1/favorites"));
    }

    [Fact]
    public async Task Page_and_form_templates_instantiate()
    {
        var user = await host.SignInAsync("templates");
        var workspace = await user.WorkspaceAsync();
        // The first English template category is titled Work.
        Assert.Equal("Work", (await user.GetJsonAsync("v1/pages/templates/categories?lang=en"))["items"]![0]!["title"]!.ToString());
        var template = (await user.GetJsonAsync("v1/pages/templates?lang=en"))["items"]![0]!["id"]!.ToString();
        // Instantiating the first template with its children reports a createdCount of 2; a body
        // without a workspace is refused with 400.
        var created = await user.PostAsJsonAsync($"v1/pages/templates/{template}/instantiate", new { workspaceId = workspace, instantiateChildren = true });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(2, (int)(await created.JsonAsync())["createdCount"]);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync($"v1/pages/templates/{template}/instantiate", new { })).StatusCode);

        var formTemplate = (await user.GetJsonAsync("v1/forms/templates"))["items"]![0]!["id"]!.ToString();
        // A form template instantiated into the workspace answers 201 with a formId, and the
        // form's editor content holds rating.
        var form = await user.PostAsJsonAsync($"v1/forms/templates/{formTemplate}/instantiate", new { workspaceId = workspace });
        Assert.Equal(HttpStatusCode.Created, form.StatusCode);
        var formId = (await form.JsonAsync())["formId"]!.ToString();
        Assert.Contains("rating", (await user.GetStringAsync($"v1/forms/editor/{formId}")));
    }

    [Fact]
    public async Task Files_upload_download_and_access()
    {
        var owner = await host.SignInAsync("files");
        var other = await host.SignInAsync("stranger");
        // Four bytes are sent as image/png in the form field file.
        using var upload = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 137, 80, 78, 71 }) { Headers = { ContentType = new("image/png") } }, "file", "dot.png" } };
        var stored = await owner.PostAsync("v1/files/upload", upload);
        Assert.Equal(HttpStatusCode.Created, stored.StatusCode);
        // The 201 body is a path whose last segment is the file id.
        var id = (await stored.Content.ReadAsStringAsync()).Split('/').Last();

        // The owner gets the same bytes back by id, and the file is also served by download with
        // its extension and through attachments.
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, await owner.GetByteArrayAsync($"v1/files/{id}"));
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync($"v1/files/download/{id}.png")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync($"v1/attachments/{id}")).StatusCode);
        // Another signed-in user gets 403 on the same file.
        Assert.Equal(HttpStatusCode.Forbidden, (await other.GetAsync($"v1/files/{id}")).StatusCode);
        // An empty file is refused with 400.
        using var empty = new MultipartFormDataContent { { new ByteArrayContent(Array.Empty<byte>()), "file", "empty.png" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync("v1/files/upload", empty)).StatusCode);
    }

    [Fact]
    public async Task Users_and_workspaces()
    {
        var user = await host.SignInAsync("profile");
        var other = await host.SignInAsync("neighbour");
        var id = await user.UserIdAsync();
        var me = await user.GetJsonAsync("v1/users/me");
        // The name and the first workspace are made from the login: profile Tester and profile
        // team.
        Assert.Equal("profile Tester", me["name"]!.ToString());
        Assert.Equal("profile team", me["workspaces"]![0]!["workspaceName"]!.ToString());
        // abc is not taken as a user id and gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.GetAsync("v1/users/abc")).StatusCode);
        // Editing another user's profile is forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await user.SendJsonAsync(HttpMethod.Patch, $"v1/users/{await other.UserIdAsync()}", new { name = "x" })).StatusCode);
        Assert.True((await user.SendJsonAsync(HttpMethod.Patch, "v1/users/lang", new { lang = "en" })).IsSuccessStatusCode);
        // The language set through users/lang is read back in the general settings under the
        // user's id.
        Assert.Equal("en", (await user.GetJsonAsync($"v1/{id}/general"))["lang"]!.ToString());

        var workspace = me["activeWorkspaceId"]!.ToString();
        var pageId = await user.CreatePageAsync(new { title = "Ws fav", workspaceId = workspace });
        // The workspace favorites list returns the bare page id, not an object.
        Assert.True((await user.PostAsync($"v1/workspaces-access/{workspace}/favorites/{pageId}", null)).IsSuccessStatusCode);
        Assert.Equal(pageId, (await user.GetJsonAsync($"v1/workspaces-access/{workspace}/favorites"))[0]!.ToString());
        // The workspace and then the user are deleted, each answering 204.
        Assert.Equal(HttpStatusCode.NoContent, (await user.DeleteAsync($"v1/workspaces/{workspace}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await user.DeleteAsync($"v1/users/{id}")).StatusCode);
    }
}
