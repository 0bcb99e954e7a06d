using Microsoft.Extensions.Configuration;
using TORTELIO.Storage.Dal.Postgre.Impl;

namespace TORTELIO.Storage.Dal.Tests;

/// <summary>
/// The connection provider the hosts build: every connection name points at the local storage
/// database that setup.sh creates (ConnectionStrings__R7StorageServer etc. in the environment
/// override it).
/// </summary>
internal static class Storage
{
    private const string Local = "Host=127.0.0.1;Username=backend;Password=backend;Database=storage";

    public static readonly IConnectionProvider Connections;

    static Storage()
    {
        // The storage host sets this before it registers the PostgreSQL repositories.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:R7StorageServer"] = Local,
                ["ConnectionStrings:R7StorageServerUserActions"] = Local,
                ["ConnectionStrings:GeoNames"] = Local,
                ["ConnectionStrings:Payments"] = Local,
            })
            .AddEnvironmentVariables()
            .Build();
        Connections = new ConnectionProvider(configuration);
    }

    /// <summary>
    /// A name no other test run uses.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// An id no other test run uses, for rows that only refer to a user or customer.
    /// </summary>
    public static long NewId() => Random.Shared.NextInt64(1_000_000_000, long.MaxValue / 2);
}
