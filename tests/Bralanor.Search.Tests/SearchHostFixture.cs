using System.Net.Http.Json;
using System.Text.Json;
using Bralanor.Search.Api.Host;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Bralanor.Search.Tests;

/// <summary>
/// One search host for the whole test run, built from Program.CreateHostBuilder (behind the
/// licence check of Program.Main) and served by Kestrel on a free loopback port, so the REST
/// client can reach it too. Its indexes live in the test output folder; each test uses its own
/// index names.
/// </summary>
public sealed class SearchHostFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> _factory = new();
    private readonly System.Collections.Concurrent.ConcurrentBag<string> _created = [];

    public SearchHostFixture()
    {
        _factory.UseKestrel(0);
        _factory.StartServer();
        Client = _factory.CreateClient();
    }

    public HttpClient Client { get; }

    public IServiceProvider Services => _factory.Services;

    public string Address => Client.BaseAddress!.ToString();

    public static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Creates the index and waits until it answers ready.
    /// </summary>
    public async Task CreateReadyIndex(string index)
    {
        _created.Add(index);
        (await Client.GetAsync($"api/v1/search/create?index={index}")).EnsureSuccessStatusCode();
        for (var i = 0; i < 100; i++)
        {
            var ready = await Json($"api/v1/search/isReady?index={index}");
            if (ready.GetProperty("isReady").GetBoolean())
                return;
            await Task.Delay(100);
        }
        throw new TimeoutException("Index is not ready " + index);
    }

    public async Task Index(string index, params (string Id, string Field, string Value)[] documents)
    {
        var items = documents.Select(x => new { x.Id, Fields = new[] { new { Name = x.Field, Value = x.Value } } });
        (await Client.PostAsJsonAsync("api/v1/search/indexing", new { IndexName = index, Items = items })).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The ids of the hits of a GET search.
    /// </summary>
    public async Task<string[]> Search(string index, string text, string field = null)
    {
        var url = $"api/v1/search?index={index}&text={Uri.EscapeDataString(text)}" + (field == null ? "" : "&field=" + field);
        var result = await Json(url);
        return result.GetProperty("hits").EnumerateArray().Select(x => x.GetProperty("ID").GetString()).OrderBy(x => x).ToArray();
    }

    public async Task<JsonElement> Json(string url)
    {
        var response = await Client.GetAsync(url);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// Drops the indexes the tests created, so the output folder does not collect them.
    /// </summary>
    public void Dispose()
    {
        foreach (var index in _created.Distinct())
            Client.DeleteAsync($"api/v1/search/drop?name={index}").GetAwaiter().GetResult();
        Client.Dispose();
        _factory.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class SearchHostCollection : ICollectionFixture<SearchHostFixture>
{
    public const string Name = "search host";
}
