using System.Text;
using Dapper;
using TORTELIO.Storage.Server.Contracts;
using TORTELIO.Storage.Server.Contracts.Chat.Repositories;
using TORTELIO.Storage.Server.Contracts.Entities;
using TORTELIO.Storage.Server.Contracts.Messages;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Services.Impl.Documents.Entities;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// Notifications: a document server action (a comment in a document) goes to each listed user by
/// mail from the customer's sending mailbox, and each gets a task.
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class NotificationsTests(ProcessingHost host)
{
    [Fact]
    public void DocumentCommentIsMailedToTheListedUsersAndLeavesThemATask()
    {
        var author = host.NewDocumentUser();
        host.LinkMailbox(author);
        var document = host.Upload(author, Root(author), "contract.txt", "text/plain", Encoding.UTF8.GetBytes("terms"));
        var (_, readerId, login) = ProcessingHost.NewUser();
        var comment = ProcessingHost.Unique("Please check clause ");

        // The users are named by their chat number (Jid), as the user store looks them up.
        host.Publish(new DocumentServerActionRequest { DocumentId = document.Id, Message = comment, UserIds = new List<long> { Jid(readerId) }, User = author });

        var mail = ProcessingHost.Wait(() => host.Smtp.Messages().FirstOrDefault(m => m.Contains(comment)), m => m != null);
        Assert.NotNull(mail);
        Assert.Contains($"To: {login}@example.com", mail);
        Assert.Contains("contract.txt", mail);
        Assert.Equal((int)UserTaskType.DocumentServer, ProcessingHost.Wait(() => Task(readerId), x => x != null));
    }

    [Fact]
    public void ActionOnAMissingDocumentSendsNothing()
    {
        var author = host.NewDocumentUser();
        var (_, readerId, _) = ProcessingHost.NewUser();
        var comment = ProcessingHost.Unique("Lost ");

        host.Publish(new DocumentServerActionRequest { DocumentId = long.MaxValue / 4, Message = comment, UserIds = new List<long> { Jid(readerId) }, User = author });

        Thread.Sleep(1500);
        Assert.Null(Task(readerId));
        Assert.DoesNotContain(host.Smtp.Messages(), m => m.Contains(comment));
    }

    [Fact]
    public void InviteLinkIsMailedToTheInvitedUser()
    {
        var author = host.NewDocumentUser();
        host.LinkMailbox(author);
        var document = host.Upload(author, Root(author), "plan.txt", "text/plain", Encoding.UTF8.GetBytes("plan"));
        var (_, invitedId, login) = ProcessingHost.NewUser();
        var users = host.Get<IUserRepository>();

        host.Publish(new InviteLinkMessage { User = users.Get(author.Id), ToUser = users.Get(invitedId), LinkItem = new LinkItem { EntityType = EntityTypes.Document, EntityId = document.Id } });

        Assert.NotNull(ProcessingHost.Wait(() => host.Smtp.Messages().FirstOrDefault(m => m.Contains($"To: {login}@example.com")), m => m != null));
    }

    long Root(Server.Contracts.Models.User user) => host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments).Id;

    static long Jid(long userId)
    {
        using var db = ProcessingHost.Open();
        var jid = Random.Shared.NextInt64(1_000_000_000, long.MaxValue / 2);
        db.Execute(@"UPDATE public.""Contacts"" SET ""Jid""=:jid WHERE ""Id""=(SELECT ""ContactId"" FROM public.""Users"" WHERE ""Id""=:userId)", new { jid = jid.ToString(), userId });
        return jid;
    }

    static int? Task(long userId)
    {
        using var db = ProcessingHost.Open();
        return db.QueryFirstOrDefault<int?>(@"SELECT ""Type"" FROM public.""Tasks"" WHERE ""UserId""=:userId", new { userId });
    }
}
