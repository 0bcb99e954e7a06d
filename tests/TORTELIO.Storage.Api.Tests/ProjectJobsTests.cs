/*
 * Drives the host's project, project-task, task-link, attribute, personal task and invite routes
 * over HTTP, each test making fresh users from the shared fixture so tests in the "api" collection
 * do not see each other's data. Each request built by the class's helpers carries Basic
 * credentials of the acting user, and all but Upload go through Send, which prefixes the path with
 * /api/v1/. Call asserts a success status and parses the JSON body, while Status returns only the
 * code so refusals can be checked. Upload posts a multipart file and returns its record, whose Id
 * feeds attachments and task result links. Some steps go past HTTP into the host's repository, bus
 * and link service to arrange state the routes do not set or to read what they publish.
 */
using System.Net;
using System.Text;
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORTELIO.Storage.Server.Contracts;
using UserTaskType = TORTELIO.Storage.Server.Contracts.Chat.Repositories.UserTaskType;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Api.Tests;

/// <summary>
/// Projects and their tasks, task links and attributes, the personal task list and the task
/// notices on the bus, through the host's HTTP routes as users of different customers.
/// </summary>
[Collection("api")]
public sealed class ProjectJobsTests
{
    /// <summary>
    /// Fixture shared by every class in the "api" collection, so database, bus and settings persist
    /// across tests and other tests' data may be present.
    /// </summary>
    readonly ApiHost _host;
    /// <summary>
    /// Taken once per test, since xUnit builds a new instance of the class for each test method.
    /// </summary>
    readonly HttpClient _client;

    public ProjectJobsTests(ApiHost host)
    {
        _host = host;
        _client = host.Client();
    }

    [Fact]
    public async Task Owner_makes_a_project_with_members_statuses_and_a_sprint_a_stranger_is_refused_and_it_is_archived_and_deleted()
    {
        var owner = _host.NewUser();
        var member = _host.NewUser();
        var stranger = _host.NewUser();
        // A unique key keeps the Conflict check below from hitting another test's project; only
        // this project can hold it.
        var key = ApiHost.Unique("P").ToUpperInvariant();

        // The member is given access through userIds, and the stranger is not, which drives every
        // Forbidden check that follows. Statuses come back in the order they were sent.
        var project = await Call(owner, HttpMethod.Post, "Project", new { name = "Apollo", key, userIds = new[] { member.User.Id }, taskStatuses = new[] { new { name = "To do" }, new { name = "Done" } } });
        var id = (long)project["Id"];
        Assert.Equal(new[] { "To do", "Done" }, project["TaskStatuses"].Select(x => (string)x["Name"]));
        // Reusing the key from a different user is refused with 409, so the key clash is not
        // limited to one owner's projects.
        Assert.Equal(HttpStatusCode.Conflict, await Status(member, HttpMethod.Post, "Project", new { name = "Copy", key }));

        // Posting with an id updates the existing project. The member may do so because userIds
        // gave them access, and the new name is checked through the member's list below.
        await Call(member, HttpMethod.Post, "Project", new { id, name = "Apollo 2", key, userIds = new[] { member.User.Id } });
        // A user without access who posts with the project's id is refused rather than given a new
        // project.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(stranger, HttpMethod.Post, "Project", new { id, name = "Mine" }));
        // Raises the status count from two to three, which the read at 55 checks together with the
        // sprint added next.
        await Call(owner, HttpMethod.Post, "Project/AddStatus", new { entityId = id, name = "Review", order = 3 });
        await Call(owner, HttpMethod.Post, "Project/SaveSprint", new { projectId = id, name = "Sprint 1" });

        // The member's list entry reports Edit access for a project they were added to, while the
        // stranger's list leaves it out entirely.
        var seen = (await Call(member, HttpMethod.Get, "Project/Items")).Single(x => (long)x["Id"] == id);
        Assert.Equal(("Apollo 2", (int)AccessType.Edit), ((string)seen["Name"], (int)seen["AccessType"]));
        Assert.DoesNotContain(await Call(stranger, HttpMethod.Get, "Project/Items"), x => (long)x["Id"] == id);
        var full = await Call(member, HttpMethod.Get, "Project?id=" + id);
        Assert.Equal((3, "Sprint 1"), (full["TaskStatuses"].Count(), (string)full["Sprints"].Single()["Name"]));

        // Closing goes through the same save route with a status field; the project stays readable
        // and deletable afterwards.
        var archived = await Call(owner, HttpMethod.Post, "Project", new { id, name = "Apollo 2", status = ProjectStatus.Closed });
        Assert.Equal((int)ProjectStatus.Closed, (int)archived["Status"]);
        // Deletion is by key, not id, and only the owner's call succeeds; a read by id then
        // answers 404.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(member, HttpMethod.Delete, "Project?key=" + key));
        await Call(owner, HttpMethod.Delete, "Project?key=" + key);
        Assert.Equal(HttpStatusCode.NotFound, await Status(owner, HttpMethod.Get, "Project?id=" + id));
    }

    [Fact]
    public async Task Members_create_assign_move_comment_and_attach_to_tasks_and_find_them_by_filters()
    {
        var owner = _host.NewUser();
        var member = _host.NewUser();
        var stranger = _host.NewUser();
        var key = ApiHost.Unique("T").ToUpperInvariant();
        var project = await Call(owner, HttpMethod.Post, "Project", new { name = "Rocket", key, userIds = new[] { member.User.Id }, taskStatuses = new[] { new { name = "To do" }, new { name = "Doing" } } });
        var projectId = (long)project["Id"];
        // Status ids follow the order of taskStatuses in the request, so index 0 is "To do" and
        // index 1 is "Doing".
        long todo = (long)project["TaskStatuses"][0]["Id"], doing = (long)project["TaskStatuses"][1]["Id"];
        var sprint = (long)(await Call(owner, HttpMethod.Post, "Project/SaveSprint", new { projectId, name = "Sprint 1" }))["Id"];

        var engine = await Call(owner, HttpMethod.Post, "ProjectTask", new { projectId, title = "Design the engine", status = todo, sprintId = sprint });
        var hull = await Call(member, HttpMethod.Post, "ProjectTask", new { projectId, title = "Build the hull", status = todo });
        // Task keys are the project key plus a running number per project: the first task is -1
        // and the second is -2, whichever member created it.
        Assert.Equal((key + "-1", key + "-2"), ((string)engine["Key"], (string)hull["Key"]));
        // Both the write and the read by id are refused to a user outside the project.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(stranger, HttpMethod.Post, "ProjectTask", new { id = (long)engine["Id"], title = "Mine" }));
        Assert.Equal(HttpStatusCode.Forbidden, await Status(stranger, HttpMethod.Get, "ProjectTask?id=" + engine["Id"]));

        var assigned = await Call(owner, HttpMethod.Post, "ProjectTask", new { id = (long)engine["Id"], title = "Design the engine", status = todo, sprintId = sprint, performerId = member.User.Id });
        // Reassigning the performer with the same title, status and sprint leaves the task's Order
        // unchanged.
        Assert.Equal((long)engine["Order"], (long)assigned["Order"]);
        await Call(member, HttpMethod.Post, "ProjectTask", new { id = (long)hull["Id"], title = "Build the steel hull", status = todo });
        await Call(member, HttpMethod.Put, $"ProjectTask/Status?id={engine["Id"]}&status={doing}");
        await Call(member, HttpMethod.Post, "ProjectTask/Activity", new { taskId = (long)engine["Id"], description = "Drafts are ready" });
        // Moves the hull task to order 1, which is why the board sorted by Order below lists -2
        // before -1.
        await Call(owner, HttpMethod.Put, $"ProjectTask/ChangeOrder?id={hull["Id"]}&order=1");

        var fileId = (long)(await Upload(owner, "blueprint.txt", "engine v1"))["Id"];
        // The attachment gets its own id, distinct from the file id, and the member may link it
        // because they belong to the project.
        var attachment = (long)(await Call(member, HttpMethod.Put, $"Project/LinkAttachment?entityId={engine["Id"]}&fileId={fileId}&name=blueprint.txt"))["Id"];
        // With download=true the route answers with the file's bytes, so the text uploaded above
        // comes back unchanged.
        Assert.Equal("engine v1", await Send(member, HttpMethod.Get, $"Project/Attachment?id={attachment}&download=true").Result.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, await Status(stranger, HttpMethod.Get, "Project/Attachment?id=" + attachment));

        var task = await Call(owner, HttpMethod.Get, $"ProjectTask?key={key}-1");
        // Reads by key and checks the status move, the assigned performer and that the attachment
        // set HasAttachments.
        Assert.Equal((doing, member.User.Id, true), ((long)task["Status"], (long)task["PerformerId"], (bool)task["HasAttachments"]));
        // The actual types are sorted by their numeric value, so the expected array has to be
        // written in that same ascending order. Creation, assignment, status change and comment
        // each left exactly one activity.
        Assert.Equal(new[] { ProjectTaskActivityType.Comment, ProjectTaskActivityType.ChangeStatus, ProjectTaskActivityType.AddTask, ProjectTaskActivityType.AssignTask },
            task["Activities"].Select(x => (ProjectTaskActivityType)(int)x["Type"]).OrderBy(x => (int)x));
        // The hull's title edit is recorded as a ChangeTask activity whose Json field is itself a
        // JSON array string with one entry per changed value.
        var change = (await Call(member, HttpMethod.Post, "ProjectTask/Activities", new { taskId = (long)hull["Id"] })).Single(x => (int)x["Type"] == (int)ProjectTaskActivityType.ChangeTask);
        Assert.Equal("Build the steel hull", (string)JArray.Parse((string)change["Json"]).Single()["NewValue"]);

        // Runs a filter as the member and keeps only the task keys, in the order the route returns
        // them.
        async Task<string[]> Keys(object filter) => (await Call(member, HttpMethod.Post, "ProjectTask/Items", filter)).Select(x => (string)x["Key"]).ToArray();
        Assert.Equal(new[] { key + "-1" }, await Keys(new { projectIds = new[] { projectId }, performerIds = new[] { member.User.Id } }));
        Assert.Equal(new[] { key + "-1" }, await Keys(new { sprintIds = new[] { sprint } }));
        // The like filter matches a fragment of the edited title, so only the hull task ("steel")
        // is returned.
        Assert.Equal(new[] { key + "-2" }, await Keys(new { projectIds = new[] { projectId }, like = "steel" }));
        // The list route answers an outsider with an empty result, not 403, even when the project
        // id is named.
        Assert.Empty(await Call(stranger, HttpMethod.Post, "ProjectTask/Items", new { projectIds = new[] { projectId } }));
        // Count answers with an array whose single element holds TotalCount, here 2 for the two
        // tasks.
        Assert.Equal(2, (int)(await Call(member, HttpMethod.Post, "ProjectTask/Count", new { projectIds = new[] { projectId } })).Single()["TotalCount"]);
        var board = (await Call(member, HttpMethod.Post, "ProjectTask/Items", new { projectIds = new[] { projectId } })).OrderBy(x => (long)x["Order"]);
        Assert.Equal(new[] { key + "-2", key + "-1" }, board.Select(x => (string)x["Key"]));

        var comment = (long)task["Activities"].Single(x => (int)x["Type"] == (int)ProjectTaskActivityType.Comment)["Id"];
        // The owner cannot delete a comment written by the member; the ids go in a JSON body even
        // though the method is DELETE.
        Assert.Equal(HttpStatusCode.Forbidden, await Status(owner, HttpMethod.Delete, "ProjectTask/Activity", new { ids = new[] { comment } }));
        // Removing a status moves its tasks to newId, so the engine task, which was in "Doing",
        // ends up in "To do".
        await Call(owner, HttpMethod.Delete, $"Project/DeleteStatus?id={doing}&newId={todo}", new { });
        Assert.Equal(todo, (long)(await Call(owner, HttpMethod.Get, "ProjectTask?id=" + engine["Id"]))["Status"]);
    }

    [Fact]
    public async Task Tasks_are_linked_and_given_project_attributes_by_members_only()
    {
        var owner = _host.NewUser();
        var stranger = _host.NewUser();
        // No userIds are given, so only the owner belongs to this project.
        var projectId = (long)(await Call(owner, HttpMethod.Post, "Project", new { name = "Links", key = ApiHost.Unique("L").ToUpperInvariant() }))["Id"];
        var a = (long)(await Call(owner, HttpMethod.Post, "ProjectTask", new { projectId, title = "A" }))["Id"];
        var b = (long)(await Call(owner, HttpMethod.Post, "ProjectTask", new { projectId, title = "B" }))["Id"];

        var link = (long)(await Call(owner, HttpMethod.Post, "ProjectTaskLinks", new { fromId = a, toId = b, type = ProjectTaskLinkType.Blocks }))["Id"];
        Assert.Equal(HttpStatusCode.Forbidden, await Status(stranger, HttpMethod.Post, "ProjectTaskLinks", new { fromId = b, toId = a }));
        // Asking for the links of b, the target, still returns the link, with both ends expanded
        // to their task titles.
        var links = await Call(owner, HttpMethod.Get, "ProjectTaskLinks/GetLinks?taskId=" + b);
        Assert.Equal(("A", "B", (int)ProjectTaskLinkType.Blocks), ((string)links.Single()["From"]["Title"], (string)links.Single()["To"]["Title"], (int)links.Single()["Type"]));

        // The create route answers with AttributeId, the id used for setting and deleting values
        // below.
        var attribute = (long)(await Call(owner, HttpMethod.Post, "ProjectAttributes", new { projectId, name = "Budget", valueType = ProjectAttributeValueType.Long }))["AttributeId"];
        Assert.Equal("Budget", (string)(await Call(owner, HttpMethod.Get, "ProjectAttributes?projectId=" + projectId)).Single()["Name"]);
        // The value is sent as a string even though the attribute's value type is Long.
        await Call(owner, HttpMethod.Post, "ProjectTask/Attribute", new { taskId = a, attributeId = attribute, value = "1000" });
        Assert.Equal(HttpStatusCode.Forbidden, await Status(stranger, HttpMethod.Post, "ProjectTask/Attribute", new { taskId = a, attributeId = attribute, value = "1" }));
        var task = await Call(owner, HttpMethod.Get, "ProjectTask?id=" + a);
        Assert.Equal((true, true, "1000", "Budget"), ((bool)task["HasLinks"], (bool)task["HasAttributes"], (string)task["Attributes"].Single()["Value"], (string)task["Attributes"].Single()["Name"]));

        // Removal runs from value to attribute to link. Afterwards HasAttributes is false, Links
        // is empty and the project lists no attributes.
        await Call(owner, HttpMethod.Delete, $"ProjectTask/Attribute?id={a}&attributeId={attribute}");
        await Call(owner, HttpMethod.Delete, $"ProjectAttributes?projectId={projectId}&attributeId={attribute}");
        await Call(owner, HttpMethod.Delete, "ProjectTaskLinks?id=" + link);
        task = await Call(owner, HttpMethod.Get, "ProjectTask?id=" + a);
        Assert.Equal((false, 0), ((bool)task["HasAttributes"], task["Links"].Count()));
        Assert.Empty(await Call(owner, HttpMethod.Get, "ProjectAttributes?projectId=" + projectId));
    }

    [Fact]
    public async Task Personal_task_list_holds_a_users_own_tasks_with_their_status_and_file()
    {
        var user = _host.NewUser();
        var other = _host.NewUser();
        // A personal task belongs to userId and ownerId, both the creator here, and carries its
        // payload as a JSON string.
        var task = await Call(user, HttpMethod.Post, "UserTask", new { type = UserTaskType.ELMA, userId = user.User.Id, ownerId = user.User.Id, json = "{\"title\":\"Approve\"}" });
        var id = (long)task["Id"];
        // A request that gives only a type and a user id is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Status(user, HttpMethod.Post, "UserTask", new { type = UserTaskType.ConvertDocument, userId = user.User.Id }));

        Assert.Equal(id, (long)(await Call(user, HttpMethod.Get, "UserTask?id=" + id))["Id"]);
        // The plain list is empty right after creation and holds the task only once its status is
        // set to Start. A task in its initial status is still readable by id and appears under
        // All.
        Assert.Empty(await Call(user, HttpMethod.Get, "UserTask"));
        await Call(user, HttpMethod.Put, $"UserTask?taskId={id}&status={UserTaskStatus.Start}");
        Assert.Equal(id, (long)(await Call(user, HttpMethod.Get, "UserTask")).Single()["Id"]);
        Assert.Equal(id, (long)(await Call(user, HttpMethod.Get, "UserTask?status=" + UserTaskStatus.Start)).Single()["Id"]);
        Assert.Equal(id, (long)(await Call(user, HttpMethod.Get, "UserTask/All")).Single()["Id"]);

        // Another user's read by id and status change both answer 204 NoContent rather than 403.
        Assert.Equal(HttpStatusCode.NoContent, await Status(other, HttpMethod.Get, "UserTask?id=" + id));
        Assert.Equal(HttpStatusCode.NoContent, await Status(other, HttpMethod.Put, $"UserTask?taskId={id}&status={UserTaskStatus.Done}"));
        // Download answers 404 while no result file is linked to the task.
        Assert.Equal(HttpStatusCode.NotFound, await Status(user, HttpMethod.Get, "UserTask/Download?id=" + id));

        // The processing host links a task's result file as below.
        var fileId = (long)(await Upload(user, "result.txt", "done"))["Id"];
        // Writes the link straight into the repository; TaskId, FileId and UserId tie the uploaded
        // file to this task and its user.
        _host.Get<ITaskRepository>().AddLink(new TaskLinked { TaskId = id, FileId = fileId, UserId = user.User.Id });
        Assert.Equal("done", await Send(user, HttpMethod.Get, "UserTask/Download?id=" + id).Result.Content.ReadAsStringAsync());
        // Even with the file linked, another user's download answers 404.
        Assert.Equal(HttpStatusCode.NotFound, await Status(other, HttpMethod.Get, "UserTask/Download?id=" + id));
    }

    [Fact]
    public async Task Each_task_change_goes_to_the_bus_for_the_processing_hosts_notices()
    {
        var owner = _host.NewUser();
        var member = _host.NewUser();
        var projectId = (long)(await Call(owner, HttpMethod.Post, "Project", new { name = "Notices", key = ApiHost.Unique("N").ToUpperInvariant(), userIds = new[] { member.User.Id } }))["Id"];
        // The task is created with the member as performer, and the member then edits it and
        // comments, so each step leaves one message.
        var task = (long)(await Call(owner, HttpMethod.Post, "ProjectTask", new { projectId, title = "Fuel check", performerId = member.User.Id }))["Id"];
        await Call(member, HttpMethod.Post, "ProjectTask", new { id = task, title = "Fuel check twice", performerId = member.User.Id });
        await Call(member, HttpMethod.Post, "ProjectTask/Activity", new { taskId = task, description = "At 98 percent" });

        // The bus in the test host keeps the messages sent to each exchange. Filtering by task id
        // drops messages left by other tests on the shared bus.
        var messages = _host.Get<ISingleRmqBus>().GetMessageExchange<ProjectTaskChangedMessage>(nameof(ProjectTaskChangedMessage))
            .Where(x => x.ProjectTask.Id == task).ToList();
        // Creation, the title edit and the comment give three messages; they are sorted by numeric
        // type, so the expected array is in that order.
        Assert.Equal(new[] { ProjectTaskActivityType.Comment, ProjectTaskActivityType.ChangeTask, ProjectTaskActivityType.AddTask }, messages.Select(x => x.ProjectTaskActivity.Type).OrderBy(x => (int)x));
        var change = messages.Single(x => x.ProjectTaskActivity.Type == ProjectTaskActivityType.ChangeTask);
        // The change message carries the task before and after the edit and the user who made it.
        Assert.Equal(("Fuel check", "Fuel check twice", member.User.Id), (change.OldProjectTask.Title, change.ProjectTask.Title, change.User.Id));
        Assert.Equal("At 98 percent", messages.Single(x => x.ProjectTaskActivity.Type == ProjectTaskActivityType.Comment).ProjectTaskActivity.Description);
    }

    [Fact]
    public async Task Invite_to_a_project_takes_the_link_password_in_the_body_of_a_post()
    {
        var owner = _host.NewUser();
        var id = (long)(await Call(owner, HttpMethod.Post, "Project", new { name = "Gemini", key = ApiHost.Unique("I").ToUpperInvariant() }))["Id"];

        // Built by hand because the fields go form-encoded in the body, while Send would serialise
        // JSON.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Project/SendInvite")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = id.ToString(), ["email"] = "guest@example.com", ["password"] = "link-secret" })
        };
        request.Headers.Authorization = ApiHost.Basic(owner.User.Login, owner.Password);
        var answer = await _client.SendAsync(request);
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.IsSuccessStatusCode, $"{(int)answer.StatusCode} {text}");
        // The answer text holds the invite link; the part after "uid=" is the link's uid, which
        // the link service resolves.
        var link = _host.Get<ILinkService>().GetLink(text.Split("uid=")[1]);
        Assert.Equal((id, EntityTypes.Project), (link.EntityId, link.EntityType));
        // The link keeps a non-empty password taken from the posted form.
        Assert.False(string.IsNullOrEmpty(link.Password));

        // A GET with the same values in the query string answers 405, so the password can only
        // come in a POST body.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Status(owner, HttpMethod.Get, $"Project/SendInvite?id={id}&email=guest@example.com&password=link-secret"));
    }

    /// <summary>
    /// Paths are relative to /api/v1/. A null body sends no content at all, and any other body is
    /// serialised to JSON.
    /// </summary>
    Task<HttpResponseMessage> Send((User User, string Password) user, HttpMethod method, string path, object body = null)
    {
        var request = new HttpRequestMessage(method, "/api/v1/" + path);
        request.Headers.Authorization = ApiHost.Basic(user.User.Login, user.Password);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        return _client.SendAsync(request);
    }

    /// <summary>
    /// The assertion message names the method, path, status and response text so a failure shows
    /// what the host answered. An empty body, as some routes return, yields null instead of a parse
    /// error.
    /// </summary>
    async Task<JToken> Call((User User, string Password) user, HttpMethod method, string path, object body = null)
    {
        var answer = await Send(user, method, path, body);
        var text = await answer.Content.ReadAsStringAsync();
        Assert.True(answer.IsSuccessStatusCode, $"{method} {path}: {(int)answer.StatusCode} {text}");
        return text.Length == 0 ? null : JToken.Parse(text);
    }

    /// <summary>
    /// Makes no assertion, so refusals such as 403 or 409 can be compared by the caller.
    /// </summary>
    async Task<HttpStatusCode> Status((User User, string Password) user, HttpMethod method, string path, object body = null) =>
        (await Send(user, method, path, body)).StatusCode;

    /// <summary>
    /// Posts the text as a text/plain part named "file", with the given file name, and requires
    /// exactly 200 before parsing the answer.
    /// </summary>
    async Task<JToken> Upload((User User, string Password) user, string name, string text)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/Files/Upload");
        request.Headers.Authorization = ApiHost.Basic(user.User.Login, user.Password);
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
        request.Content = new MultipartFormDataContent { { content, "file", name } };
        var answer = await _client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return JToken.Parse(await answer.Content.ReadAsStringAsync());
    }
}
