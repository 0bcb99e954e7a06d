/*
 * Builds two hosts for the dialogs tests and shares them through the "dialogs" collection. The
 * first is a minimal web app on a loopback port that answers the storage routes; the second is the
 * dialogs service host configured to call it. InitializeAsync must start the storage app first,
 * because its bound address becomes the Dialogs:Ks24:Url setting of the service host. The storage
 * app answers from the Users and Meetings dictionaries, which NewUser and the tests fill, and
 * records bot webhook calls in BotCalls. DisposeAsync stops the service host before the storage
 * app.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TORTELIO.Dialogs.Service;
using TORTELIO.Dialogs.Service.Models;
using TORTELIO.Storage.Dal.Postgre.Impl;
using TORTELIO.Storage.Server.Contracts.Models;

namespace TORTELIO.Dialogs.Tests;

/// <summary>
/// The dialogs service as the storage API host builds it (AddDialogs with section "Dialogs" and
/// the storage connection provider) on the local "storage" database, hosted services running.
/// Beside it, on a loopback port, the storage server routes the KS24 clients call (users by id,
/// calendar busy times) answered from this fixture's users, and a bot endpoint for webhooks.
/// </summary>
public sealed class DialogsHost : IAsyncLifetime
{
    /// <summary>
    /// The call key and secret are shared with the tests, which check token issuers and signatures
    /// against them.
    /// </summary>
    public const string LiveKitKey = "test-key";
    public const string LiveKitSecret = "test-secret-that-is-long-enough";

    /// <summary>
    /// User ids start at the current Unix time in milliseconds times 100, so a clock of 1,000 ms
    /// would give 100,000; each run therefore starts far above the ids of earlier runs in the same
    /// database.
    /// </summary>
    long _nextUserId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 100;
    WebApplication _storage;

    public IHost Host { get; private set; }

    public string StorageUrl { get; private set; }

    // Users the storage server knows: id → customer.
    public ConcurrentDictionary<long, int> Users { get; } = new();

    // Meetings in the storage calendars: user id → end.
    public ConcurrentDictionary<long, DateTime> Meetings { get; } = new();

    // Calls to the bot: signature header and body.
    public ConcurrentQueue<(string Signature, string Body)> BotCalls { get; } = new();

    /// <summary>
    /// Resolves from the dialogs host only, and throws if the service is not registered.
    /// </summary>
    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public DialogsUser NewUser(int customerId = 7)
    {
        // Interlocked keeps ids unique even when NewUser is called from several threads.
        var id = Interlocked.Increment(ref _nextUserId);
        // Registering the id in Users lets the stub's user route find it.
        Users[id] = customerId;
        return new DialogsUser { Id = id, CustomerId = customerId, Name = "User " + id, Email = id + "@example.test" };
    }

    public static Ks24Credentials Credentials(DialogsUser user) =>
        new() { User = new User { Id = user.Id, CustomerId = user.CustomerId, Name = user.Name, Email = user.Email } };

    public async Task InitializeAsync()
    {
        // As the storage host's Startup does before the first query.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        _storage = BuildStorage();
        await _storage.StartAsync();
        // The storage app was bound to port 0, so the real address is read from the server after
        // start, and the first one is used.
        StorageUrl = _storage.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The DIALOGS_TEST_DB environment variable can override the connection string; otherwise
        // the local storage database is used.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:R7StorageServer"] = Environment.GetEnvironmentVariable("DIALOGS_TEST_DB")
                ?? "Host=127.0.0.1;Database=storage;Username=backend;Password=backend",
            ["Dialogs:Ks24:Url"] = StorageUrl,
            ["Dialogs:LiveKit:Url"] = "ws://127.0.0.1:7880",
            ["Dialogs:LiveKit:ApiKey"] = LiveKitKey,
            ["Dialogs:LiveKit:ApiSecret"] = LiveKitSecret,
            ["Dialogs:LiveKit:GuestUrl"] = "http://127.0.0.1/call/{code}"
        });
        builder.Services.AddHttpClient();
        builder.Services.AddDialogs(builder.Configuration);
        // The storage layer's connection provider is registered beside AddDialogs, as in the
        // storage host.
        builder.Services.AddSingleton<IConnectionProvider, ConnectionProvider>();
        Host = builder.Build();
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        await _storage.DisposeAsync();
    }

    WebApplication BuildStorage()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Error);
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        app.MapPost("/api/v1/user/Get", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            // Only ids known in Users are answered and unknown ones are left out; ContactId equals
            // the user id, so busy lookups use the same number.
            var ids = body.RootElement.GetProperty("Ids").EnumerateArray().Select(e => e.GetInt64()).ToList();
            return Results.Json(ids.Where(Users.ContainsKey)
                .Select(id => new { Id = id, CustomerId = Users[id], Name = "User " + id, Email = id + "@example.test", ContactId = id }));
        });
        app.MapPost("/api/v1/events/IsBusy", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var ids = body.RootElement.GetProperty("ContactIds").EnumerateArray().Select(e => e.GetInt64()).ToList();
            // Every requested contact gets an answer, and it is busy, with one item ending at the
            // stored time, only when Meetings holds it.
            return Results.Json(ids.Select(id => new
            {
                ContactId = id,
                IsBusy = Meetings.ContainsKey(id),
                Items = Meetings.TryGetValue(id, out var end) ? new[] { new { EndDate = end } } : Array.Empty<object>()
            }));
        });
        app.MapPost("/bot", async (HttpRequest request) =>
        {
            // The body is read into a string once so it can be both recorded and parsed; the reply
            // echoes its text after "pong ".
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            BotCalls.Enqueue((request.Headers["X-TORTELIO-Signature"].ToString(), body));
            var text = JsonDocument.Parse(body).RootElement.GetProperty("text").GetString();
            return Results.Json(new { text = "pong " + text });
        });
        return app;
    }
}

/// <summary>
/// Binds the "dialogs" collection name to one shared DialogsHost, so every test class in that
/// collection uses the same hosts and database.
/// </summary>
[CollectionDefinition("dialogs")]
public sealed class DialogsCollection : ICollectionFixture<DialogsHost>
{
}
