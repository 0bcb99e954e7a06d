using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit.Abstractions;

namespace Bralanor.Search.Tests;

public class ScratchTests(ITestOutputHelper output)
{
    [Fact]
    public async Task Explore()
    {
        using var factory = new WebApplicationFactory<Bralanor.Search.Api.Host.Program>();
        var client = factory.CreateClient();
        var index = "scratch" + Guid.NewGuid().ToString("N")[..6];
        async Task Show(string what, HttpResponseMessage r) => output.WriteLine($"{what}: {(int)r.StatusCode} {await r.Content.ReadAsStringAsync()}");
        await Show("version", await client.GetAsync("api/v1/search/version"));
        await Show("create", await client.GetAsync($"api/v1/search/create?index={index}"));
        for (var i = 0; i < 20; i++)
        {
            var r = await client.GetAsync($"api/v1/search/isReady?index={index}");
            var s = await r.Content.ReadAsStringAsync();
            if (s.Contains("true")) break;
            await Task.Delay(200);
        }
        await Show("isReady", await client.GetAsync($"api/v1/search/isReady?index={index}"));
        await Show("indexing", await client.PostAsJsonAsync("api/v1/search/indexing", new
        {
            IndexName = index,
            Items = new[]
            {
                new { Id = "d1", Fields = new[] { new { Name = "Text", Value = "Быстрая коричневая лиса прыгает через ленивую собаку" } } },
                new { Id = "d2", Fields = new[] { new { Name = "Text", Value = "The quick brown fox jumps over the lazy dog" } } },
                new { Id = "d3", Fields = new[] { new { Name = "Title", Value = "Ленивая собака" }, new { Name = "Text", Value = "a dog sleeps" } } },
            }
        }));
        await Show("search GET", await client.GetAsync($"api/v1/search?index={index}&text=fox"));
        await Show("search GET ru", await client.GetAsync($"api/v1/search?index={index}&text=собаку"));
        await Show("search POST", await client.PostAsJsonAsync("api/v1/search", new { IndexName = index, Query = "\"quick brown\"", Field = "*" }));
        await Show("short", await client.GetAsync($"api/v1/search/short?index={index}&text=dog"));
        await Show("parse", await client.GetAsync($"api/v1/search/parseQuery?text=" + Uri.EscapeDataString("лиса AND собаку")));
        await Show("getByIds", await client.PostAsJsonAsync("api/v1/search/getByIds", new { IndexName = index, Ids = new[] { "d1", "d3" } }));
        await Show("exists", await client.PostAsJsonAsync("api/v1/search/exists", new { IndexName = index, Ids = new[] { "d1", "zz" } }));
        await Show("delete", await client.PostAsJsonAsync("api/v1/search/delete", new { IndexName = index, Ids = new[] { "d1" } }));
        await Show("search after delete", await client.GetAsync($"api/v1/search?index={index}&text=собаку"));
        await Show("state", await client.GetAsync($"api/v1/search/state?index={index}"));
        await Show("flush", await client.GetAsync($"api/v1/search/flush?index={index}"));
        await Show("reindex", await client.GetAsync($"api/v1/search/reindex?index={index}"));
        await Show("info", await client.GetAsync($"api/v1/search/info"));
        await Show("close", await client.GetAsync($"api/v1/search/close?index={index}"));
        await Show("search after close", await client.GetAsync($"api/v1/search?index={index}&text=dog"));
        await Show("clear", await client.GetAsync($"api/v1/search/clear"));
        await Show("isExists", await client.GetAsync($"api/v1/search/isExists?index={index}"));
        await Show("dropAndCreate", await client.GetAsync($"api/v1/search/dropAndCreate?index={index}"));
        await Show("drop", await client.DeleteAsync($"api/v1/search/drop?name={index}"));
        await Show("isExists after drop", await client.GetAsync($"api/v1/search/isExists?index={index}"));
        await Show("search missing", await client.GetAsync($"api/v1/search?index=nosuch{index}&text=dog"));
        await Show("search POST missing", await client.PostAsJsonAsync("api/v1/search", new { IndexName = "nosuch" + index, Query = "dog", Field = "*" }));
    }
}
