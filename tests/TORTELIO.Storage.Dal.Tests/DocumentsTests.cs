/*
 * Exercises the PostgreSQL repositories for document directories, documents, access rights, shared
 * links and reactions against a live database reached through Storage.Connections. Each test
 * builds its own rows, using ids from Storage.NewId and names from Storage.Unique. The first test
 * runs its calls in order: directories are saved first so their ids can serve as parents and as
 * document directory ids. The access right is stored between two reads to show the difference it
 * makes. Counts turns reaction metrics into sorted pairs of type and count for comparison.
 */
using Dapper;
using TORTELIO.Storage.Dal.Postgre.Impl.Auth;
using TORTELIO.Storage.Dal.Postgre.Impl.Files;
using TORTELIO.Storage.Dal.Postgre.Impl.Reactions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal;
using TORTELIO.Storage.Server.Dal.Entities;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;

namespace TORTELIO.Storage.Dal.Tests;

public class DocumentsTests
{
    [Fact]
    public void DirectoriesAndDocumentsAreStoredOncePerNameAndSharedThroughAccessRights()
    {
        var owner = new User { Id = Storage.NewId(), CustomerId = 1 };
        var other = new User { Id = Storage.NewId(), CustomerId = 1 };
        var directories = new DocumentDirectoryRepository(Storage.Connections);
        var root = new DocumentDirectory { Name = Storage.Unique("reports"), OwnerId = owner.Id, CustomerId = 1, Type = DirectoryType.Common };
        var child = new DocumentDirectory { Name = "2024", OwnerId = owner.Id, CustomerId = 1, Type = DirectoryType.Common };
        directories.Save(new List<DocumentDirectory> { root });
        // ParentId can be set only after the first Save, because root.Id is written back by that
        // Save.
        child.ParentId = root.Id;
        directories.Save(new List<DocumentDirectory> { child });

        // The same name under the same parent is not stored twice, so a copy gets a new name.
        var twin = new DocumentDirectory { Name = "2024", ParentId = root.Id, OwnerId = owner.Id, CustomerId = 1 };
        directories.Save(new List<DocumentDirectory> { twin });
        // An Id still at 0 after Save shows that the twin got no row.
        Assert.Equal(0, twin.Id);
        // GetCopyName proposes a free name for a copy; with "2024" taken under root it returns
        // "2024(0)".
        Assert.Equal("2024(0)", directories.GetCopyName(root.Id, "2024"));
        // GetExists looks up by parent, name and owner, and returns the stored child rather than
        // the twin.
        Assert.Equal(child.Id, directories.GetExists(root.Id, "2024", owner.Id).Id);

        var documents = new DocumentRepository(Storage.Connections, null);
        var plan = new DocumentInfo { Name = "plan.docx", DirectoryId = child.Id, OwnerId = owner.Id, FileId = Storage.NewId() };
        var again = new DocumentInfo { Name = "plan.docx", DirectoryId = child.Id, OwnerId = owner.Id, FileId = Storage.NewId() };
        // Both documents share a directory and a name, so the second one in the batch takes the
        // first one's Id instead of getting a row of its own.
        documents.Save(new List<DocumentInfo> { plan, again });
        Assert.Equal(plan.Id, again.Id);
        Assert.Equal(plan.Id, documents.GetIdByName(child.Id, "plan.docx"));

        // Another user sees the directory's documents only once the directory is shared with them.
        Assert.Equal(new[] { plan.Id }, documents.Get(new GetDocument { DirectoryId = child.Id, User = owner }).Select(x => x.Id));
        // Without a right, the other user of the same customer gets an empty list rather than an
        // error.
        Assert.Empty(documents.Get(new GetDocument { DirectoryId = child.Id, User = other }));
        // A Read right on the child directory, granted by its owner, is enough for the other user
        // to list the plan document.
        new UserAccessRightsRepository(Storage.Connections).Save(new List<UserAccessRight>
        {
            new UserAccessRight { PrincipalId = other.Id, EntityId = child.Id, EntityType = (int)EntityTypes.Directory, Type = AccessType.Read, OwnerId = owner.Id }
        });
        Assert.Equal(new[] { plan.Id }, documents.Get(new GetDocument { DirectoryId = child.Id, User = other }).Select(x => x.Id));

        // A sort field that is not a DocumentSortField name fails the request.
        Assert.Throws<ArgumentException>(() => documents.Get(new GetDocument { DirectoryId = child.Id, User = owner, SortField = "Colour" }));
    }

    [Fact]
    public void ADirectoryIsDeletedOnlyForItsOwner()
    {
        var owner = Storage.NewId();
        var directories = new DocumentDirectoryRepository(Storage.Connections);
        var directory = new DocumentDirectory { Name = Storage.Unique("drafts"), OwnerId = owner, CustomerId = 1, Type = DirectoryType.Common };
        directories.Save(new List<DocumentDirectory> { directory });

        // Passing a random user id as the deleting user leaves the directory stored.
        directories.Delete(directory.Id, Storage.NewId());
        Assert.Single(directories.Get(new List<long> { directory.Id }));

        directories.Delete(directory.Id, owner);
        Assert.Empty(directories.Get(new List<long> { directory.Id }));
    }

    [Fact]
    public void AnExpiredLinkIsNotFoundByItsUid()
    {
        var links = new LinkItemRepository(Storage.Connections);
        var link = links.Save(new LinkItem { EntityId = Storage.NewId(), EntityType = EntityTypes.Document, UserId = Storage.NewId(), LifeTime = LinkLifeTimeType.TimeLimit, AccessType = AccessType.Editor, ExpirationDate = DateTime.UtcNow.AddHours(1) });
        // The one-argument GetLink finds the fresh link by its Uid.
        Assert.Equal(link.Id, links.GetLink(link.Uid).Id);

        // The link's time runs out.
        using (var connection = Storage.Connections.GetConnection(ConstsRepositories.R7StorageServerConnection))
            connection.Execute(@"UPDATE public.""SharedLinks"" SET ""ExpirationDate"" = :past WHERE ""Id"" = :id", new { past = DateTime.UtcNow.AddMinutes(-1), id = link.Id });
        // Asked for with Editor access, the expired link comes back as null.
        Assert.Null(links.GetLink(link.Uid, AccessType.Editor));
    }

    [Fact]
    public void AChangedReactionIsCountedUnderItsNewTypeOnly()
    {
        var reactions = new UserReactionRepository(Storage.Connections);
        var document = Storage.NewId();
        var anna = Storage.NewId();
        var boris = Storage.NewId();
        reactions.Add(new[] { document }, anna, EntityTypes.Document, 1);
        reactions.Add(new[] { document }, boris, EntityTypes.Document, 1);

        // The second user's new reaction of type 2 replaces their type 1 reaction. Type 1
        // therefore drops from 2 to 1, and type 2 goes from 0 to 1.
        reactions.Add(new[] { document }, boris, EntityTypes.Document, 2);
        Assert.Equal(new[] { (1, 1), (2, 1) }, Counts(reactions, document));
        // Once the first user also moves to type 2, type 1 counts zero and Counts drops it,
        // leaving only (2, 2).
        reactions.Add(new[] { document }, anna, EntityTypes.Document, 2);
        Assert.Equal(new[] { (2, 2) }, Counts(reactions, document));
    }

    /// <summary>
    /// Keeps only types with a positive count and sorts the (type, count) pairs, so the expected
    /// arrays can be compared in order.
    /// </summary>
    private static (int, int)[] Counts(UserReactionRepository reactions, long document) =>
        reactions.GetMetrics(new List<long> { document }, EntityTypes.Document).Where(x => x.Count > 0).Select(x => (x.Type, x.Count)).OrderBy(x => x).ToArray();
}
