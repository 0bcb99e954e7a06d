/*
 * Checks the document endpoints of one search host shared through SearchHostCollection: bulk
 * indexing, reading by id, existence checks, overwriting, deleting, and the refusal of calls that
 * lack an index name or ids. The first fact works on an index named by SearchHostFixture.NewName,
 * made ready before indexing and dropped at its end. GetByIds sorts the ids it gets back; Exists
 * returns them in the order the host sends.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Bralanor.Search.Tests;

[Collection(SearchHostCollection.Name)]
public sealed class DocumentTests(SearchHostFixture host)
{
    [Fact]
    public async Task Documents_are_indexed_in_bulk_read_checked_replaced_and_deleted()
    {
        var index = SearchHostFixture.NewName("docs");
        await host.CreateReadyIndex(index);
        // A document without fields is left out of the bulk.
        var bulk = new
        {
            IndexName = index,
            Items = new object[]
            {
                new { Id = "d1", Fields = new[] { new { Name = "Text", Value = "красная книга" } } },
                new { Id = "d2", Fields = new[] { new { Name = "Text", Value = "blue book" } } },
                new { Id = "d3", Fields = Array.Empty<object>() }
            }
        };
        (await host.Client.PostAsJsonAsync("api/v1/search/indexing", bulk)).EnsureSuccessStatusCode();

        // d3 came without fields, so of d1, d2 and d3 only d1 and d2 can be read, and of d1 and d3
        // only d1 exists.
        Assert.Equal(["d1", "d2"], await GetByIds(index, "d1", "d2", "d3"));
        Assert.Equal(["d1"], await Exists(index, "d1", "d3"));

        // Indexing an id again with Overwrite replaces the document.
        var replace = new { IndexName = index, Items = new[] { new { Id = "d2", Overwrite = true, Fields = new[] { new { Name = "Text", Value = "green book" } } } } };
        (await host.Client.PostAsJsonAsync("api/v1/search/indexing", replace)).EnsureSuccessStatusCode();
        // After the overwrite the old text "blue" finds nothing and the new text "green" finds d2.
        Assert.Empty(await host.Search(index, "blue"));
        Assert.Equal(["d2"], await host.Search(index, "green"));

        (await host.Client.PostAsJsonAsync("api/v1/search/delete", new { IndexName = index, Ids = new[] { "d1" } })).EnsureSuccessStatusCode();
        // After deleting d1, reading d1 and d2 gives only d2, and "книга" from d1's text no longer
        // matches.
        Assert.Equal(["d2"], await GetByIds(index, "d1", "d2"));
        Assert.Empty(await host.Search(index, "книга"));
        // The drop's status is not checked, so a failed drop does not fail the fact.
        await host.Client.DeleteAsync($"api/v1/search/drop?name={index}");
    }

    [Fact]
    public async Task Document_calls_without_an_index_name_or_ids_are_refused()
    {
        // The first call has no IndexName; the other two send an empty Ids array; all three expect
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsJsonAsync("api/v1/search/indexing", new { Items = new[] { new { Id = "x" } } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsJsonAsync("api/v1/search/getByIds", new { IndexName = "any", Ids = Array.Empty<string>() })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsJsonAsync("api/v1/search/exists", new { IndexName = "any", Ids = Array.Empty<string>() })).StatusCode);
    }

    private async Task<string[]> GetByIds(string index, params string[] ids)
    {
        var response = await host.Client.PostAsJsonAsync("api/v1/search/getByIds", new { IndexName = index, Ids = ids });
        response.EnsureSuccessStatusCode();
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        return json.GetProperty("ids").EnumerateArray().Select(x => x.GetString()).OrderBy(x => x).ToArray();
    }

    private async Task<string[]> Exists(string index, params string[] ids)
    {
        var response = await host.Client.PostAsJsonAsync("api/v1/search/exists", new { IndexName = index, Ids = ids });
        response.EnsureSuccessStatusCode();
        // Unlike GetByIds, the ids are not sorted, so an assert on more than one id would depend
        // on the host's order.
        return JsonSerializer.Deserialize<string[]>(await response.Content.ReadAsStringAsync());
    }
}
