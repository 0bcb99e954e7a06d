/*
 * Runs the file services inside the ProcessingHost fixture shared by its test collection.
 * Directories are archived into zip files as user tasks, and the trash purge command is run on
 * demand. Each test creates its own users with NewDocumentUser and uploads documents through the
 * host. Because an archive runs as a task, Status polls the task repository until the task reaches
 * Success, Failed or Error, and only then are the results checked.
 */
using System.IO.Compression;
using System.Text;
using Bralanor.Msa.Common.Services.Commands;
using Dapper;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Files;
using TORTELIO.Storage.Server.Processing.Commands;
using TORTELIO.Storage.Server.Services.Impl.Documents;

namespace TORTELIO.Storage.Processing.Tests;

[Collection(nameof(ProcessingHost))]
public sealed class FilesTests(ProcessingHost host)
{
    [Fact]
    public void ArchivedDirectoryBecomesAZipOfItsDocumentsLinkedToTheTask()
    {
        var user = host.NewDocumentUser();
        // Each new user's MyDocuments folder is looked up by type and used as the upload target.
        var my = host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments);
        host.Upload(user, my.Id, "notes.txt", "text/plain", Encoding.UTF8.GetBytes("Meeting at nine"));

        // With null instead of a document list, the archive takes the directory's own documents.
        var taskId = host.Get<IDirectoryService>().ArchiveDirectory(my.Id, user, null);

        Assert.Equal(UserTaskStatus.Success, Status(taskId));
        // A successful task has exactly one link, and it points to the zip file.
        var link = Assert.Single(host.Get<ITaskRepository>().GetLinks(taskId, user.Id));
        var (stream, file) = host.Get<IFileService>().Get(link.FileId);
        Assert.Equal("application/zip", file.MimeType);
        // The file name starts with a fixed prefix followed by the directory name.
        Assert.StartsWith("r7disk_" + my.Name + "_", file.Name);
        using var zip = new ZipArchive(stream);
        var entry = Assert.Single(zip.Entries);
        // Entries sit under a folder named after the directory.
        Assert.Equal(my.Name + "/notes.txt", entry.FullName);
        using var reader = new StreamReader(entry.Open());
        Assert.Equal("Meeting at nine", reader.ReadToEnd());
    }

    [Fact]
    public void ArchiveOfDocumentsTheUserMayNotReadFails()
    {
        var user = host.NewDocumentUser();
        var stranger = host.NewDocumentUser();
        var theirs = host.Upload(stranger, host.Get<IDirectoryService>().GetFolderByType(stranger, DirectoryType.MyDocuments).Id, "secret.txt", "text/plain", Encoding.UTF8.GetBytes("secret"));
        var my = host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments);

        // The list names a document from the stranger's folder, which the user has no right to
        // read.
        var taskId = host.Get<IDirectoryService>().ArchiveDirectory(my.Id, user, new List<long> { theirs.Id });

        Assert.Equal(UserTaskStatus.Failed, Status(taskId));
        // A failed task leaves no file linked.
        Assert.Empty(host.Get<ITaskRepository>().GetLinks(taskId, user.Id));
    }

    [Fact]
    public void ArchiveLeavesNoZipInTheWorkFolder()
    {
        var user = host.NewDocumentUser();
        var my = host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments);
        host.Upload(user, my.Id, "notes.txt", "text/plain", Encoding.UTF8.GetBytes("Meeting at nine"));

        Assert.Equal(UserTaskStatus.Success, Status(host.Get<IDirectoryService>().ArchiveDirectory(my.Id, user, null)));
        // The work folder is temp/archive under the test's base directory.
        var folder = Path.Combine(AppContext.BaseDirectory, "temp", "archive");
        // Polls until no zip file is left, so the test still passes if the zip is deleted shortly
        // after the task ends.
        Assert.Empty(ProcessingHost.Wait(() => Directory.GetFiles(folder, "*.zip"), x => x.Length == 0));
    }

    [Fact]
    public void TrashPurgeRemovesOnlyDocumentsTrashedLongerThanTheRetentionDays()
    {
        var user = host.NewDocumentUser();
        var my = host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments);
        var fresh = host.Upload(user, my.Id, "fresh.txt", "text/plain", Encoding.UTF8.GetBytes("Trashed today"));
        var old = host.Upload(user, my.Id, "old.txt", "text/plain", Encoding.UTF8.GetBytes("Trashed long ago"));
        // Both documents are moved to the trash together.
        host.Get<IDocumentService>().DeleteDocument(new[] { fresh.Id, old.Id }, user);
        using (var db = ProcessingHost.Open())
            db.Execute(@"UPDATE public.""Documents"" SET ""Timestamp""=timezone('utc', now()) - interval '31 days' WHERE ""Id""=:Id", new { old.Id });

        // The purge command is taken from the command registry by its type and executed directly.
        var command = host.Get<ICommandRegistry>().Commands.Single(x => x.CommandType == typeof(DeleteGlobalTrashCommand));
        host.Get<ICommandFactory>().Execute(command);

        // Only the fresh document is still returned.
        Assert.Equal(new[] { fresh.Id }, host.Get<IDocumentService>().GetDocuments(new List<long> { fresh.Id, old.Id }).Select(x => x.Id));
    }

    /// <summary>
    /// Waits for a terminal status and returns it so the caller can assert the outcome.
    /// </summary>
    UserTaskStatus Status(long taskId) => ProcessingHost.Wait(() => host.Get<ITaskRepository>().Get(taskId).Status,
        x => x is UserTaskStatus.Success or UserTaskStatus.Failed or UserTaskStatus.Error);
}
