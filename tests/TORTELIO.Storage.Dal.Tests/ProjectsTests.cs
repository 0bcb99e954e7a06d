/*
 * Tests projects and their tasks. A project is found by its key, hands out task numbers and task
 * orders, and is deleted together with its tasks. The alias picks the data-layer request type for
 * task queries.
 */
using TORTELIO.Storage.Dal.Postgre.Impl.Projects;
using TORTELIO.Storage.Server.Contracts.Projects;
using GetProjectTaskRequest = TORTELIO.Storage.Server.Dal.Projects.GetProjectTaskRequest;

namespace TORTELIO.Storage.Dal.Tests;

public class ProjectsTests
{
    [Fact]
    public void ProjectsAreKeyedOnceNumberTheirTasksAndFindTasksByText()
    {
        // The owner is a plain random id, and no user row is created for it.
        var owner = Storage.NewId();
        var projects = new ProjectRepository(Storage.Connections);
        var key = Storage.Unique("P");
        var project = projects.Save(new Project { Name = "Site", Key = key, OwnerId = owner, CustomerId = 1 });
        Assert.Equal(project.Id, projects.Get(key).Id);
        // A key is taken once: a second project with it is not stored.
        Assert.Equal(0, projects.Save(new Project { Name = "Copy", Key = key, OwnerId = owner, CustomerId = 1 }).Id);

        // Task numbers of a project count up from 1.
        Assert.Equal(1, projects.GetNextId(project.Id));
        // Each call advances the counter, so every call to GetNextId uses up a number.
        Assert.Equal(2, projects.GetNextId(project.Id));

        var tasks = new ProjectTaskRepository(Storage.Connections);
        tasks.Save(new ProjectTask { ProjectId = project.Id, Key = key + "-1", Title = "Write the page", AuthorId = owner, Order = 1 });
        tasks.Save(new ProjectTask { ProjectId = project.Id, Key = key + "-2", Title = "Deploy", AuthorId = owner, Order = 5 });
        // Orders 1 and 5 are stored, and the next order is one past the highest: 5 + 1 = 6.
        Assert.Equal(6, tasks.GetNextOrder(project.Id));
        var request = new GetProjectTaskRequest { ProjectIds = new List<long> { project.Id }, Like = "page" };
        // Like "page" matches only the title "Write the page", so only the first task's key comes
        // back.
        Assert.Equal(new[] { key + "-1" }, tasks.Get(request).Select(x => x.Key));
        Assert.Equal("Deploy", tasks.Get(key + "-2").Title);

        // Tasks are deleted by project id before the project itself. Afterwards the task query is
        // empty and the key finds no project.
        tasks.DeleteByProjectId(project.Id);
        projects.Delete(project.Id);
        Assert.Empty(tasks.Get(new GetProjectTaskRequest { ProjectIds = new List<long> { project.Id } }));
        Assert.Null(projects.Get(key));
    }

    [Fact]
    public void AProjectMovedToTheOrderOfAnotherGoesBeforeIt()
    {
        var owner = Storage.NewId();
        var projects = new ProjectRepository(Storage.Connections);
        // A random base order keeps the two projects apart from other rows: the first takes it and
        // the second takes the next value.
        var order = Storage.NewId();
        var first = projects.Save(new Project { Name = "First", Key = Storage.Unique("P"), OwnerId = owner, CustomerId = 1, Order = order });
        var second = projects.Save(new Project { Name = "Second", Key = Storage.Unique("P"), OwnerId = owner, CustomerId = 1, Order = order + 1 });

        // Moving the second project to the first one's order must put it strictly before the
        // first, whichever of the two the repository shifts.
        projects.UpdateOrder(second.Id, order);
        Assert.True(projects.Get(second.Key).Order < projects.Get(first.Key).Order);
        // Both projects are deleted so that their rows don't stay behind.
        projects.Delete(first.Id);
        projects.Delete(second.Id);
    }
}
