/*
 * Walks an owner and a second user through the access levels of directory and document sharing.
 * The owner builds a Team folder under their own documents root, with a 2025 subfolder holding one
 * file. The owner then shares it for reading, raises the share to full, unshares it and finally
 * shares one document. After each step the test checks what the second user can list, read,
 * upload, rename or delete. Each step starts from the rights the step before left behind, so their
 * order matters.
 */
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.AccessRights;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Services.Files.Tests;

[Collection("files")]
public class SharingTests(FilesHost host)
{
    /// <summary>
    /// Requires the action to throw ApiException and returns its status code, so the reason for a
    /// refusal can be compared.
    /// </summary>
    private static ApiStatusCode Refused(Action action) => Assert.Throws<ApiException>(action).Code;

    /// <summary>
    /// Builds a request from the given user for one entity id and one recipient. Recursive is
    /// always set, and the checks below expect rights on Team to reach the 2025 subfolder.
    /// </summary>
    private static ShareEntityRequest Share(User user, EntityTypes type, long id, User to, AccessType access) => new ShareEntityRequest
    {
        User = user, EntityType = type, Ids = new List<long> { id }, UserIds = new List<long> { to.Id }, Type = access, Recursive = true
    };

    [Fact]
    public void SharedUsersSeeAndDoOnlyWhatTheirAccessLevelLets()
    {
        var directories = host.Get<IDirectoryService>();
        var documents = host.Get<IDocumentService>();
        var shared = host.Get<ISharedService>();
        var owner = host.NewUser();
        var reader = host.NewUser();
        var my = host.Root(owner, DirectoryType.MyDocuments);
        var team = directories.AddDirectory(new DocumentDirectoryDto { Name = "Team", ParentId = my.Id, OwnerId = owner.Id, CustomerId = 1, Type = DirectoryType.Shared });
        var year = directories.AddDirectory(new DocumentDirectoryDto { Name = "2025", ParentId = team.Id, OwnerId = owner.Id, CustomerId = 1, Type = DirectoryType.Shared });
        var plan = host.Upload(owner, year.Id, "plan.txt", "plan");
        // Before any share the second user has no rights on the folder.
        Assert.False(shared.HasRights(EntityTypes.Directory, team.Id, reader));

        // Only who holds the Rule right shares; a share asked for is queued for the processing host.
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => documents.ShareEntity(Share(reader, EntityTypes.Directory, team.Id, reader, AccessType.Full))));
        // The queued variant is checked only by the ShareFolderMessage it leaves, matched by
        // folder and recipient ids. The rights used below come from the direct ShareEntity call.
        documents.ShareEntityQueue(Share(owner, EntityTypes.Directory, team.Id, reader, AccessType.Read));
        Assert.Contains(host.Queued<ShareFolderMessage>(), x => x.Request.Ids.Contains(team.Id) && x.Request.UserIds.Contains(reader.Id));

        // Read: the folder shows in the reader's shared root, its contents are listed and read,
        // nothing is added, renamed or deleted.
        documents.ShareEntity(Share(owner, EntityTypes.Directory, team.Id, reader, AccessType.Read));
        // The reader's SharedRoot tree is expected to list Team as its only child.
        var sharedRoot = directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = host.Root(reader, DirectoryType.SharedRoot).Id, User = reader }).Single();
        Assert.Equal(new[] { team.Id }, sharedRoot.Children.Select(x => x.Id));
        Assert.Equal(new[] { "plan.txt" }, directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = year.Id, User = reader }).Single().Documents.Select(x => x.Name));
        Assert.Equal(new[] { plan.Id }, documents.HasRightsToDocuments(reader, AccessType.Read, new List<long> { plan.Id }));
        // Access is asked for the subfolder, not Team, so the Read level must have passed down to
        // it.
        Assert.Equal(AccessType.Read, shared.GetAccess(EntityTypes.Directory, year.Id, reader));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => host.Upload(reader, year.Id, "note.txt", "note")));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => documents.RenameDocument(plan.Id, "mine.txt", reader)));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => documents.DeleteDocument(new[] { plan.Id }, reader)));

        // Full: the reader adds and renames too.
        documents.ShareEntity(Share(owner, EntityTypes.Directory, team.Id, reader, AccessType.Full));
        // Sharing again with Full raises the level the subfolder reports from Read to Full.
        Assert.Equal(AccessType.Full, shared.GetAccess(EntityTypes.Directory, year.Id, reader));
        host.Upload(reader, year.Id, "note.txt", "note");
        Assert.Equal("mine.txt", documents.RenameDocument(plan.Id, "mine.txt", reader).Name);

        // Unshared, the reader loses the folder and all below it.
        documents.UnShareEntity(Share(owner, EntityTypes.Directory, team.Id, reader, AccessType.Full));
        // After Team is unshared the subfolder check fails too, and the shared root lists no
        // children.
        Assert.False(shared.HasRights(EntityTypes.Directory, year.Id, reader));
        Assert.Empty(directories.GetDirectoryTree(new DocumentDirectoryRequest { Id = host.Root(reader, DirectoryType.SharedRoot).Id, User = reader }).Single().Children);

        // One document shared: the reader reads it and nothing else; the owner takes the right back.
        documents.ShareEntity(Share(owner, EntityTypes.Document, plan.Id, reader, AccessType.Read));
        // The check uses the File type for a document shared as Document. It reports the owner and
        // a single rights entry for the reader.
        var response = shared.CheckAccessRightResponse(EntityTypes.File, plan.Id, owner);
        Assert.Equal((owner.Id, reader.Id, AccessType.Read), (response.OwnerId.Value, response.UserAccessRights.Single().PrincipalId, response.UserAccessRights.Single().Type));
        Assert.True(shared.HasRights(EntityTypes.Document, plan.Id, reader, AccessType.Read));
        // Sharing one document gives no right on the folder that holds it.
        Assert.False(shared.HasRights(EntityTypes.Directory, year.Id, reader));
        // The recipient may not delete the right; the owner may, and afterwards the recipient has
        // no rights on the file.
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => shared.Delete(reader, EntityTypes.File, plan.Id, reader.Id, null)));
        shared.Delete(owner, EntityTypes.File, plan.Id, reader.Id, null);
        Assert.False(shared.HasRights(EntityTypes.File, plan.Id, reader));
    }
}
