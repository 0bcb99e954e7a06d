using System.Text;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Chat.V2.Contacts;
using TORTELIO.Storage.Server.Contracts.Models;
using TORTELIO.Storage.Server.Contracts.UserTasks;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Documents;
using TORTELIO.Storage.Server.Dal.Auth;
using TORTELIO.Storage.Server.Services.Entities;
using TORTELIO.Storage.Server.Services.Messages;

namespace TORTELIO.Storage.Processing.Tests;

[Collection(nameof(ProcessingHost))]
public sealed class UsersTests(ProcessingHost host)
{
    const string Firefox = "Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0";

    [Fact]
    public void SignInIsRecordedWithItsBrowserAndCountedInTheCustomersActivity()
    {
        var (customerId, userId, login) = ProcessingHost.NewUser();
        host.Publish(new AddUserAuthHistoryMessage { UserId = userId, Login = login, Ip = "10.0.0.7", Date = DateTime.UtcNow, AuthActionType = AuthActionType.LogIn, UserAgent = Firefox });

        using var db = ProcessingHost.Open();
        var action = ProcessingHost.Wait(() => db.QueryFirstOrDefault<(string Browser, string Os, int DeviceType)?>(
            @"SELECT ""Browser"",""Os"",""DeviceType"" FROM public.""AuthUserActions"" WHERE ""UserId""=:userId", new { userId }), a => a != null);
        Assert.StartsWith("Firefox 120", action!.Value.Browser);
        Assert.StartsWith("Linux", action.Value.Os);
        var auths = ProcessingHost.Wait(() => Activity(db, customerId), a => a != null);
        Assert.Equal((1, 1), auths);
    }

    [Fact]
    public void SignOutIsRecordedButNotCountedAsActivity()
    {
        var (customerId, userId, login) = ProcessingHost.NewUser();
        host.Publish(new AddUserAuthHistoryMessage { UserId = userId, Login = login, Date = DateTime.UtcNow, AuthActionType = AuthActionType.Logout });

        using var db = ProcessingHost.Open();
        Assert.Equal((int)AuthActionType.Logout, ProcessingHost.Wait(() => db.QueryFirstOrDefault<int?>(
            @"SELECT ""AuthActionType"" FROM public.""AuthUserActions"" WHERE ""UserId""=:userId", new { userId }), a => a != null));
        Thread.Sleep(1000);
        Assert.Null(Activity(db, customerId));
    }

    [Fact]
    public void DeletedUsersDocumentsGoToTheHeirAndTheUserIsDeleted()
    {
        var admin = host.NewDocumentUser();
        var leaving = host.NewDocumentUser();
        var heir = host.NewDocumentUser();
        host.Upload(leaving, Root(leaving).Id, "handover.txt", "text/plain", Encoding.UTF8.GetBytes("keys are in the safe"));
        var task = host.Get<ITaskRepository>().Save(new UserTask { UserId = leaving.Id });

        host.Publish(new DeleteMoveDirectoryMessage { Task = task, DeleteUserId = leaving.Id, TransferUserId = heir.Id, UserId = admin.Id });

        Assert.Equal(UserTaskStatus.Completed, Done(task.Id));
        using var db = ProcessingHost.Open();
        Assert.Equal((int)UserStatus.Deleted, db.ExecuteScalar<int>(@"SELECT ""Status"" FROM public.""Users"" WHERE ""Id""=:id", new { id = leaving.Id }));
        var moved = db.QuerySingle<(long OwnerId, long? ParentId)>(@"SELECT d.""OwnerId"", dir.""ParentId"" FROM public.""Documents"" d
            JOIN public.""DocumentDirectories"" dir ON dir.""Id""=d.""DirectoryId"" WHERE d.""Name""='handover.txt' AND dir.""OwnerId""=:heir", new { heir = heir.Id });
        Assert.Equal((heir.Id, (long?)Root(heir).Id), moved);
    }

    [Fact]
    public void DeletingWithAnUnknownHeirFailsTheTaskAndKeepsTheUser()
    {
        var admin = host.NewDocumentUser();
        var leaving = host.NewDocumentUser();
        var task = host.Get<ITaskRepository>().Save(new UserTask { UserId = leaving.Id });

        host.Publish(new DeleteMoveDirectoryMessage { Task = task, DeleteUserId = leaving.Id, TransferUserId = leaving.Id + 1_000_000_000, UserId = admin.Id });

        Assert.Equal(UserTaskStatus.Error, Done(task.Id));
        using var db = ProcessingHost.Open();
        Assert.Equal((int)UserStatus.Active, db.ExecuteScalar<int>(@"SELECT ""Status"" FROM public.""Users"" WHERE ""Id""=:id", new { id = leaving.Id }));
    }

    [Fact]
    public void ImportedContactBornOnTheTwentyNinthOfFebruaryWithoutAYearIsSaved()
    {
        var (_, ownerId, _) = ProcessingHost.NewUser();
        var email = ProcessingHost.Unique("leap") + "@example.com";

        host.Publish(new ImportContactMessage { UserId = ownerId, Contacts = new List<ImportContact> { new() { Name = "Vera", Email = email, BirthDay = 29, BirthMounth = 2,
            Contacts = new List<ContactMetaInfo> { new() { Type = ContactTypeConsts.Email, Value = email } } } } });

        using var db = ProcessingHost.Open();
        Assert.Equal(new DateTime(1901, 2, 28), ProcessingHost.Wait(() => db.QueryFirstOrDefault<DateTime?>(
            @"SELECT ""BirthDate"" FROM public.""Contacts"" WHERE ""Email""=:email", new { email }), x => x != null));
    }

    [Fact]
    public void ImportingTheContactOfAUserWhoBlockedTheOwnerKeepsTheBlock()
    {
        var (_, ownerId, _) = ProcessingHost.NewUser();
        var (_, targetId, targetLogin) = ProcessingHost.NewUser();
        using var db = ProcessingHost.Open();
        db.Execute(@"INSERT INTO public.""ChatUserRelations"" (""OwnerId"",""ContactId"",""UserId"",""State"",""Enable"")
            SELECT :targetId,""ContactId"",""Id"",:blocked,true FROM public.""Users"" WHERE ""Id""=:ownerId", new { targetId, ownerId, blocked = (int)ChatUserRelationState.Blocked });

        host.Publish(new ImportContactMessage { UserId = ownerId, Contacts = new List<ImportContact> { new() { Name = "Boris", Email = targetLogin + "@example.com" } } });

        ProcessingHost.Wait(() => db.ExecuteScalar<int>(@"SELECT count(*) FROM public.""ChatUserRelations"" WHERE ""OwnerId""=:ownerId", new { ownerId }), x => x > 0);
        Thread.Sleep(1000);
        Assert.Equal((int)ChatUserRelationState.Blocked, db.ExecuteScalar<int>(@"SELECT ""State"" FROM public.""ChatUserRelations"" WHERE ""OwnerId""=:targetId", new { targetId }));
    }

    DocumentDirectory Root(User user) => host.Get<IDirectoryService>().GetFolderByType(user, DirectoryType.MyDocuments);

    UserTaskStatus Done(long taskId) => ProcessingHost.Wait(() => host.Get<ITaskRepository>().Get(taskId).Status,
        x => x is UserTaskStatus.Completed or UserTaskStatus.Error);

    static (int Auths, int Visitors)? Activity(Npgsql.NpgsqlConnection db, int customerId) => db.QueryFirstOrDefault<(int, int)?>(
        @"SELECT ""Auths"",""Visitors"" FROM public.""UserActivityStatistics"" WHERE ""CustomerId""=:customerId AND ""Date""=:date",
        new { customerId, date = DateTime.UtcNow.Date });
}
