using TORTELIO.Storage.Server.Common;
using TORTELIO.Storage.Server.Common.Consts;
using TORTELIO.Storage.Server.Common.Exceptions;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Services.Files.Tests;

[Collection("files")]
public class DocumentTests(FilesHost host)
{
    private static ApiStatusCode Refused(Action action) => Assert.Throws<ApiException>(action).Code;

    [Fact]
    public void DocumentsKeepTheirVersionsAndMoveThroughTheTrash()
    {
        var documents = host.Get<IDocumentService>();
        var user = host.NewUser();
        var my = host.Root(user, DirectoryType.MyDocuments);
        var trash = host.Root(user, DirectoryType.GlobalTrash);

        // The same name uploaded again is a new version, unless the rule asks for a copy.
        var notes = host.Upload(user, my.Id, "notes.txt", "first");
        var again = host.Upload(user, my.Id, "notes.txt", "second");
        Assert.Equal(notes.Id, again.Id);
        Assert.Equal("second", host.Read(again));
        Assert.Contains(host.Queued<IndexingDocumentMessage>(), x => x.DocumentId == notes.Id);
        var versions = documents.GetVersions(notes.Id, user);
        Assert.Equal(new[] { notes.FileId, again.FileId }.OrderBy(x => x), versions.Select(x => x.FileId).OrderBy(x => x));
        Assert.Equal(again.FileId, versions.Single(x => x.IsCurrent).FileId);
        documents.ChangeVersion(notes.Id, notes.FileId, user);
        Assert.Equal("first", host.Read(documents.GetDocuments(new List<long> { notes.Id }).Single()));
        var copy = host.Upload(user, my.Id, "notes.txt", "third", CopyRules.Copy);
        Assert.Equal("notes(1).txt", copy.Name);

        Assert.Equal(ApiStatusCode.Conflict, Refused(() => documents.RenameDocument(copy.Id, "notes.txt", user)));
        Assert.Equal("draft.txt", documents.RenameDocument(copy.Id, "draft.txt", user).Name);
        Assert.Equal(copy.Id, documents.GetIdByName(my.Id, "draft.txt", user));

        var folder = host.Get<IDirectoryService>().AddDirectory(new DocumentDirectoryDto { Name = "Drafts", ParentId = my.Id, OwnerId = user.Id, CustomerId = 1, Type = DirectoryType.Personal });
        Assert.False(documents.CheckConflictDocument(new[] { copy.Id }, user, folder.Id));
        documents.MoveDocument(new[] { copy.Id }, user, folder.Id);
        Assert.Equal(folder.Id, documents.GetDocuments(new List<long> { copy.Id }).Single().DirectoryId);

        // Nobody else reads, uploads or changes them.
        var stranger = host.NewUser();
        Assert.Empty(documents.HasRightsToDocuments(stranger, AccessType.Read, new List<long> { notes.Id }));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => documents.GetVersions(notes.Id, stranger)));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => host.Upload(stranger, my.Id, "x.txt", "x")));
        Assert.Equal(ApiStatusCode.NotAllow, Refused(() => documents.DeleteDocument(new[] { notes.Id }, stranger)));

        // Deleted, a document goes to the trash and back; deleted there, it is gone with its files.
        documents.DeleteDocument(new[] { notes.Id }, user);
        Assert.Equal(trash.Id, documents.GetDocuments(new List<long> { notes.Id }).Single().DirectoryId);
        documents.RestoreDocument(new[] { notes.Id }, user, null);
        Assert.Equal(my.Id, documents.GetDocuments(new List<long> { notes.Id }).Single().DirectoryId);
        documents.DeleteDocument(new[] { notes.Id }, user);
        documents.DeleteDocument(new[] { notes.Id }, user);
        Assert.Empty(documents.GetDocuments(new List<long> { notes.Id }));
        Assert.Null(host.Get<IFileService>().Get(again.FileId));

        // Conversion is queued for the processing host with a task.
        var task = documents.Convert(copy, "pdf", user);
        Assert.Contains(host.Queued<ConvertDocumentMessage>(), x => x.Task.Id == task && x.DocumentId == copy.Id && x.Type == "pdf");
    }
}
