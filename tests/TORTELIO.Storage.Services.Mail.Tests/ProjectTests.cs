/*
 * Tests the project service on the shared mail host: membership and access, task numbering per
 * project, statuses and activities, task links and attributes, and deletion. Project keys are
 * built with MailHost.Unique and upper-cased, and task keys are that key plus a running number.
 * Task changes are checked by reading ProjectTaskChangedMessage items back from the host's bus,
 * filtered by project id.
 */
using Bralanor.Msa.RabbitMq.Core.Interfaces;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Projects;
using TORTELIO.Storage.Server.Dal.Projects;
using TORTELIO.Storage.Server.Services.Impl.Projects;
using TORTELIO.Storage.Server.Services.Impl.Projects.Entities;
using ProjectTaskActivity = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivity;
using ProjectTaskActivityType = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskActivityType;
using ProjectTaskLink = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskLink;
using ProjectTaskAttributeValue = TORTELIO.Storage.Server.Contracts.Projects.ProjectTaskAttributeValue;

namespace TORTELIO.Storage.Services.Mail.Tests;

[Collection("mail")]
public sealed class ProjectTests
{
    readonly MailHost _host;
    readonly IProjectService _projects;

    public ProjectTests(MailHost host)
    {
        _host = host;
        _projects = host.Get<IProjectService>();
    }

    [Fact]
    public void Members_work_on_numbered_tasks_others_are_refused_and_changes_go_to_the_bus()
    {
        var owner = _host.NewUser();
        var member = _host.NewUser(owner.CustomerId);
        var stranger = _host.NewUser(owner.CustomerId);
        var key = MailHost.Unique("P").ToUpperInvariant();
        // Only the member is listed in UserIds, not the owner who saved the project. The member
        // sees the project with Edit access; a stranger of the same customer doesn't see it.
        var project = _projects.Save(new ProjectModel { Name = "Site", Key = key, UserIds = new List<long> { member.Id } }, owner);
        Assert.Equal(new[] { member.Id }, project.UserIds);
        // A second project with the same key is refused with Conflict.
        Assert.Equal(ApiStatusCode.Conflict, Assert.Throws<ApiException>(() => _projects.Save(new ProjectModel { Name = "Copy", Key = key }, owner)).Code);
        Assert.Contains(_projects.GetProjects(member), x => x.Id == project.Id && x.AccessType == AccessType.Edit);
        Assert.DoesNotContain(_projects.GetProjects(stranger), x => x.Id == project.Id);

        // Tasks get KEY-1 and KEY-2 in save order, and the user who saves a task becomes its
        // author.
        var first = _projects.Save(new ProjectTaskModel { ProjectId = project.Id, Title = "Write the page" }, member);
        var second = _projects.Save(new ProjectTaskModel { ProjectId = project.Id, Title = "Deploy", PerformerId = owner.Id }, owner);
        Assert.Equal((key + "-1", key + "-2", member.Id), (first.Key, second.Key, first.AuthorId));
        // A user of the same customer who is outside the project may neither add nor read tasks.
        Assert.Equal(ApiStatusCode.AccessDenied, Assert.Throws<ApiException>(() => _projects.Save(new ProjectTaskModel { ProjectId = project.Id, Title = "Mine" }, stranger)).Code);
        Assert.Equal(ApiStatusCode.AccessDenied, Assert.Throws<ApiException>(() => _projects.GetTask(first.Id, stranger)).Code);

        // Status types are saved as a list for the project entity; Single takes the one created.
        var status = _projects.Save(new List<ProjectStatusType> { new ProjectStatusType { Name = "Done", EntityId = project.Id, EntityType = EntityTypes.Project } }, owner).Single();
        // The member's status change and the owner's comment each add an activity. Together with
        // an Issue entry, ordering by enum value gives Comment, Status, Issue.
        _projects.UpdateTaskStatus(first.Id, status.Id, member);
        _projects.Save(new ProjectTaskActivity { TaskId = first.Id, Description = "Looks good" }, owner);
        // The task is fetched by its text key here, and by id elsewhere.
        var task = _projects.GetTask(key + "-1", owner);
        Assert.Equal(status.Id, task.Status);
        Assert.Equal(new[] { ProjectTaskActivityType.Comment, ProjectTaskActivityType.Status, ProjectTaskActivityType.Issue },
            task.Activities.Select(x => x.Type).OrderBy(x => (int)x));
        // The stranger's query adds nothing, and the member's filter 'page' matches only 'Write
        // the page', so the joined keys are just KEY-1.
        Assert.Equal(new[] { key + "-1" }, _projects.Get(new GetProjectTaskRequest { User = stranger }).Concat(_projects.Get(new GetProjectTaskRequest { User = member, Like = "page" })).Select(x => x.Key));

        var changes = _host.Get<ISingleRmqBus>().GetMessageExchange<ProjectTaskChangedMessage>(nameof(ProjectTaskChangedMessage))
            .Where(x => x.ProjectTask.ProjectId == project.Id).ToList();
        // The status change message carries no old status and names the member as the acting user.
        Assert.Contains(changes, x => x.ProjectTaskActivity.Type == ProjectTaskActivityType.Status && x.OldProjectTask.Status == null && x.User.Id == member.Id);
        Assert.Contains(changes, x => x.ProjectTaskActivity.Type == ProjectTaskActivityType.Comment);
    }

    [Fact]
    public void Task_links_and_attributes_belong_to_the_project_and_go_with_its_deletion()
    {
        var owner = _host.NewUser();
        var project = _projects.Save(new ProjectModel { Name = "Links", Key = MailHost.Unique("L").ToUpperInvariant() }, owner);
        var a = _projects.Save(new ProjectTaskModel { ProjectId = project.Id, Title = "A" }, owner);
        var b = _projects.Save(new ProjectTaskModel { ProjectId = project.Id, Title = "B" }, owner);

        _projects.SaveLink(new ProjectTaskLink { FromId = a.Id, ToId = b.Id }, owner);
        var link = Assert.Single(_projects.GetLinks(new List<long> { a.Id }, owner));
        Assert.Equal(("A", "B"), (link.From.Title, link.To.Title));
        // The Int attribute's value is passed as the string "5" and read back the same way.
        var attribute = _projects.Save(new ProjectAttributeLink { ProjectId = project.Id, Name = "Estimate", ValueType = ProjectAttributeValueType.Int }, owner);
        _projects.SaveAttributeValue(new ProjectTaskAttributeValue { TaskId = a.Id, AttributeId = attribute.AttributeId, Value = "5" }, owner);
        var task = _projects.GetTask(a.Id, owner);
        // With one link and one attribute value saved, the task reports HasLinks and
        // HasAttributes.
        Assert.Equal((true, true, "5"), (task.HasLinks, task.HasAttributes, Assert.Single(task.Attributes).Value));
        Assert.Single(_projects.GetAttLinks(project.Id, owner));

        // Removing the attribute from the task clears HasAttributes. Deleting the link by its id
        // empties the link list.
        _projects.DeleteAttributeFromTask(a.Id, attribute.AttributeId, owner);
        Assert.False(_projects.GetTask(a.Id, owner).HasAttributes);
        _projects.DeleteLinks(link.Id, owner);
        Assert.Empty(_projects.GetLinks(new List<long> { a.Id }, owner));

        // After deletion the project lookup fails with NotFound, and a task query limited to the
        // project returns nothing.
        _projects.DeleteProject(project.Id, owner);
        Assert.Equal(ApiStatusCode.NotFound, Assert.Throws<ApiException>(() => _projects.GetProject(owner, project.Id)).Code);
        Assert.Empty(_projects.Get(new GetProjectTaskRequest { User = owner, ProjectIds = new List<long> { project.Id } }));
    }
}
