using Dapper;
using TORTELIO.Storage.Server.Dal.Auth;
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

    static (int Auths, int Visitors)? Activity(Npgsql.NpgsqlConnection db, int customerId) => db.QueryFirstOrDefault<(int, int)?>(
        @"SELECT ""Auths"",""Visitors"" FROM public.""UserActivityStatistics"" WHERE ""CustomerId""=:customerId AND ""Date""=:date",
        new { customerId, date = DateTime.UtcNow.Date });
}
