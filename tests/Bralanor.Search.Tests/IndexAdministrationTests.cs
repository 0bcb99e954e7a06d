/*
 * Exercises the search host's index administration routes over HTTP through the shared fixture
 * client. One test walks a single index through creation, inspection, flush, close, reindex,
 * clear, recreation and drop. Another drops several indexes by a starred prefix, and the last
 * checks the status codes for a missing name or an unknown index. Each test makes its own random
 * index names with NewName, so tests sharing the one host never touch each other's indexes.
 */
using System.Net;

namespace Bralanor.Search.Tests;

[Collection(SearchHostCollection.Name)]
public sealed class IndexAdministrationTests(SearchHostFixture host)
{
    [Fact]
    public async Task Index_is_created_inspected_flushed_closed_reindexed_cleared_and_dropped()
    {
        // NewName appends the first eight hex digits of a new GUID to the prefix, so each run
        // works on a fresh name.
        var index = SearchHostFixture.NewName("admin");
        await host.CreateReadyIndex(index);
        // isExists answers a JSON object whose isExists flag must already be true once creation
        // has been accepted.
        Assert.True((await host.Json($"api/v1/search/isExists?index={index}")).GetProperty("isExists").GetBoolean());
        await host.Index(index, ("a1", "Text", "first letter"), ("a2", "Text", "second letter"));

        // Flush runs before the state query, which then expects both indexed documents in its
        // total.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync($"api/v1/search/flush?index={index}")).StatusCode);
        var state = await host.Json($"api/v1/search/state?index={index}");
        // The state reports the index name in upper case, so the lowercase name from NewName is
        // compared after ToUpperInvariant; the info text lists names the same way.
        Assert.Equal(index.ToUpperInvariant(), state.GetProperty("name").GetString());
        Assert.Equal(2, state.GetProperty("total").GetInt64());
        Assert.Equal(12, state.GetProperty("state").GetInt32()); // Ready
        Assert.Contains(index.ToUpperInvariant(), await host.Client.GetStringAsync("api/v1/search/info"));
        // Only a non-empty version string is required, not any particular value.
        Assert.False(string.IsNullOrEmpty((await host.Json("api/v1/search/version")).GetProperty("version").GetString()));

        // A closed index opens again on the next search; reindex and clear keep the documents.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync($"api/v1/search/close?index={index}")).StatusCode);
        // The fixture's Search returns hit ids sorted, so the expected array is alphabetical; both
        // documents contain the word letter.
        Assert.Equal(["a1", "a2"], await host.Search(index, "letter"));
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync($"api/v1/search/reindex?index={index}")).StatusCode);
        // clear takes no index name and acts on the host as a whole, yet the search after it still
        // finds both documents.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("api/v1/search/clear")).StatusCode);
        Assert.Equal(["a1", "a2"], await host.Search(index, "letter"));

        // dropAndCreate leaves an empty index under the same name; drop removes it.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync($"api/v1/search/dropAndCreate?index={index}")).StatusCode);
        // CreateReadyIndex is called again so the test waits until the recreated index answers
        // ready; its create call must succeed for a name that already exists.
        await host.CreateReadyIndex(index);
        Assert.Empty(await host.Search(index, "letter"));
        // drop takes the index under the name parameter, not index as the other routes do.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.DeleteAsync($"api/v1/search/drop?name={index}")).StatusCode);
        Assert.False((await host.Json($"api/v1/search/isExists?index={index}")).GetProperty("isExists").GetBoolean());
    }

    [Fact]
    public async Task A_name_with_a_trailing_star_drops_every_index_it_matches()
    {
        // The random name serves as a prefix for two indexes, and only one gets a document, so the
        // starred drop is checked on a filled index and an empty one.
        var prefix = SearchHostFixture.NewName("star");
        await host.CreateReadyIndex(prefix + "a");
        await host.CreateReadyIndex(prefix + "b");
        await host.Index(prefix + "a", ("s1", "Text", "starred letter"));

        // The trailing star in name matches both indexes, after which state answers 404 for each
        // of them.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.DeleteAsync($"api/v1/search/drop?name={prefix}*")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"api/v1/search/state?index={prefix}a")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"api/v1/search/state?index={prefix}b")).StatusCode);
    }

    [Fact]
    public async Task Administration_needs_an_index_name_and_an_index_that_exists()
    {
        var missing = SearchHostFixture.NewName("missing");
        // Without an index parameter, create and state answer 400 rather than 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.GetAsync("api/v1/search/create")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.GetAsync("api/v1/search/state")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"api/v1/search/state?index={missing}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"api/v1/search/isReady?index={missing}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync($"api/v1/search/close?index={missing}")).StatusCode);
        // Flush and reindex look the index up and fail with an empty 500 reply.
        var flush = await host.Client.GetAsync($"api/v1/search/flush?index={missing}");
        Assert.Equal(HttpStatusCode.InternalServerError, flush.StatusCode);
        Assert.Equal(string.Empty, await flush.Content.ReadAsStringAsync());
        // isExists does not fail for an unknown index: Json would throw on any non-success status,
        // so it must answer 200 with a false flag.
        Assert.False((await host.Json($"api/v1/search/isExists?index={missing}")).GetProperty("isExists").GetBoolean());
    }
}
