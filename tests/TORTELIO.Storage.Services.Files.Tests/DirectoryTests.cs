using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Services.Files.Tests;

[Collection("files")]
public class DirectoryTests(FilesHost host)
{
    private DocumentDirectory Add(User user, long parentId, string name) => host.Get<IDirectoryService>().AddDirectory(new DocumentDirectoryDto
    {
        Name = name, ParentId = parentId, OwnerId = user.Id, AuthorId = user.Id, CustomerId = user.CustomerId, Type = DirectoryType.Personal
    });

    private static ApiStatusCode Refused(Action action) => Assert.Throws<ApiException>(action).Code;

    [Fact]
    public void DirectoriesAreMadeListedCopiedMovedAndGoThroughTheTrash()
    {
        var directories = host.Get<IDirectoryService>();
        var documents = host.Get<IDocumentService>();
        var user = host.NewUser();
        var roots = directories.GetRootDirectories(user, false);
        Assert.Subset(roots.Keys.ToHashSet(), new HashSet<DirectoryType> { DirectoryType.MyDocuments, DirectoryType.SharedRoot, DirectoryType.GlobalTrash });
        var my = roots[DirectoryType.MyDocuments];

        var reports = Add(user, my.Id, "Reports");
        var plans = Add(user, my.Id, "Plans");
        Assert.Equal(ApiStatusCode.Conflict, Refused(() => Add(user, my.Id, "Reports")));
        host.Upload(user, reports.Id, "b.txt", "bb");
        host.Upload(user, reports.Id, "a.txt", "a");
        host.Upload(user, reports.Id, "c.txt", "ccc");

        // The listing of a directory: its sub-directories and a sorted page of its documents.
        Assert.Equal(new[] { "Plans", "Reports" }, directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = my.Id, User = user }).Single().Children.Select(x => x.Name));
        var page = new DocumentDirectoryRequest { Id = reports.Id, User = user, SortField = "Name", SortOrder = 0, Size = 2 };
        Assert.Equal(new[] { "a.txt", "b.txt" }, directories.GetDirectoryTree(page).Single().Documents.Select(x => x.Name));
        page.Offset = 2;
        Assert.Equal(new[] { "c.txt" }, directories.GetDirectoryTree(page).Single().Documents.Select(x => x.Name));
        Assert.Equal(3, directories.GetDocuments(new DocumentDirectoryRequest { Id = reports.Id, User = user, Size = 1 }).TotalCount);
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = reports.Id, User = host.NewUser() })));

        Assert.Equal("Plans 2025", directories.RenameDirectory(plans.Id, "Plans 2025", user).Name);
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => directories.RenameDirectory(my.Id, "Mine", user)));

        // A copy holds copies of the documents; nothing is copied into itself.
        var copyId = directories.CopyDirectory(new List<long> { reports.Id }, plans.Id, user, CopyRules.Skip);
        var copy = directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = copyId, User = user }).Single();
        Assert.Equal(("Reports", (long?)plans.Id), (copy.Name, copy.ParentId));
        Assert.Equal("ccc", host.Read(documents.GetDocuments(copy.Documents.Where(x => x.Name == "c.txt").Select(x => x.Id).ToList()).Single()));
        Assert.Equal(ApiStatusCode.BadRequest, Refused(() => directories.CopyDirectory(new List<long> { plans.Id }, copyId, user, CopyRules.Skip)));

        // A move is queued for the processing host; a move into its own sub-directory is refused.
        var task = documents.MoveDirectory(new List<long> { reports.Id }, plans.Id, user, CopyRules.Copy);
        Assert.Contains(host.Queued<MoveDirectoryMessage>(), x => x.Task.Id == task && x.Items.Contains(reports.Id) && x.ToDirectoryId == plans.Id);
        Assert.Equal(ApiStatusCode.BadRequest, Refused(() => documents.MoveDirectory(new List<long> { plans.Id }, copyId, user, CopyRules.Copy)));

        // Deleted, a directory goes to the trash and back; deleted from the trash it is gone with
        // all below it. A root stays.
        documents.DeleteDirectory(new[] { plans.Id }, user);
        Assert.Equal(roots[DirectoryType.GlobalTrash].Id, directories.GetDirectory(plans.Id).ParentId);
        documents.RestoreDirectory(new[] { plans.Id }, user, null, CopyRules.Skip);
        Assert.Equal(my.Id, directories.GetDirectory(plans.Id).ParentId);
        documents.DeleteDirectory(new[] { plans.Id }, user);
        documents.DeleteDirectory(new[] { plans.Id }, user);
        Assert.Null(directories.GetDirectory(plans.Id));
        Assert.Null(directories.GetDirectory(copyId));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => documents.DeleteDirectory(new[] { my.Id }, user)));
    }
}
