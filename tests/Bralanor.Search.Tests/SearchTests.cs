/*
 * End-to-end checks of the search host's REST API, all sharing one host through the search host
 * collection. Each test creates indexes under random names, fills them through the indexing
 * endpoint and queries them by GET, POST, short search, query parsing, the REST client and the
 * in-process search manager. The syntax cases share one index filled on first use under a
 * semaphore, so it is built once per run. Besides the hits, the tests fix paging by offset, date
 * windows, field limits, searching after a flush to disk and how a missing index or query is
 * answered.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Bralanor.Search.Core.Interfaces;
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;
using Microsoft.Extensions.DependencyInjection;

namespace Bralanor.Search.Tests;

/// <summary>
/// Being in the collection gives every test the same host instance, and xUnit runs the tests of one
/// collection one after another.
/// </summary>
[Collection(SearchHostCollection.Name)]
public sealed class SearchTests(SearchHostFixture host)
{
    [Fact]
    public async Task Russian_and_English_text_is_found_by_get_post_and_short_search_and_the_query_is_parsed()
    {
        var index = SearchHostFixture.NewName("search");
        await host.CreateReadyIndex(index);
        await host.Index(index,
            ("ru", "Text", "Быстрая коричневая лиса прыгает через ленивую собаку"),
            ("en", "Text", "The quick brown fox jumps over the lazy dog"));

        // Each language finds only its own text; host.Search returns the hit ids sorted.
        Assert.Equal(["ru"], await host.Search(index, "лиса"));
        Assert.Equal(["en"], await host.Search(index, "fox"));

        // The POST body carries the query text itself; "|" joins the two words with OR, so the
        // Russian and the English document both match and TotalHits is 2.
        var post = await host.Client.PostAsJsonAsync("api/v1/search", new { IndexName = index, Query = "собаку | dog", Field = "*" });
        post.EnsureSuccessStatusCode();
        var posted = JsonDocument.Parse(await post.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(2, posted.GetProperty("TotalHits").GetInt64());

        var shortResult = await host.Json($"api/v1/search/short?index={index}&text=" + Uri.EscapeDataString("ленивую"));
        Assert.Equal("ru", shortResult.GetProperty("hits")[0].GetProperty("ID").GetString());

        var parsed = await host.Client.GetStringAsync("api/v1/search/parseQuery?text=" + Uri.EscapeDataString("лиса AND dog"));
        // The parsed query holds the terms upper-cased, whichever language they are in.
        Assert.Contains("ЛИСА", parsed);
        Assert.Contains("DOG", parsed);
        // Dropped at once; the host fixture also noted the name when it was created and drops it
        // again at the end.
        await host.Client.DeleteAsync($"api/v1/search/drop?name={index}");
    }

    /// <summary>
    /// Quoted phrases need their words in that order, so "brown quick" finds nothing; ~N bounds the
    /// distance between words, met by quick and fox one word apart but not by fox ~1 quick. NOT and
    /// a leading minus exclude fox, leaving pet. "quick AND fox OR sleeps" also returning pet shows
    /// AND binds tighter than OR. ленив* matches ленивую in ru and Ленивая in pet's Title, and ?
    /// stands for one letter.
    /// </summary>
    [Theory]
    [InlineData("\"quick brown\"", "en")]
    [InlineData("\"brown quick\"", "")]
    [InlineData("\"ленивую собаку\"", "ru")]
    [InlineData("quick ~2 fox", "en")]
    [InlineData("fox ~1 quick", "")]
    [InlineData("dog AND NOT fox", "pet")]
    [InlineData("dog -fox", "pet")]
    [InlineData("fox OR sleeps", "en,pet")]
    [InlineData("(fox | sleeps) & dog", "en,pet")]
    [InlineData("quick AND fox OR sleeps", "en,pet")]
    [InlineData("dog sleeps OR fox", "en,pet")]
    [InlineData("quick ~2 brown ~2 fox ~2 jumps OR sleeps", "en,pet")]
    [InlineData("ленив*", "pet,ru")]
    [InlineData("кор?чневая", "ru")]
    public async Task Query_syntax_selects_the_documents(string query, string expected)
    {
        var index = await SyntaxIndex();
        // The expected list is split on commas with empty parts dropped, so "" compares as no
        // hits.
        Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries), await host.Search(index, query));
    }

    [Fact]
    public async Task A_field_limits_the_search_to_that_field()
    {
        var index = await SyntaxIndex();
        // Ленивая собака stands only in pet's Title, so the Title search finds pet; searched in
        // Text, собака finds nothing, not even ru with the form собаку.
        Assert.Equal(["pet"], await host.Search(index, "собака", "Title"));
        Assert.Empty(await host.Search(index, "собака", "Text"));
    }

    [Fact]
    public async Task Many_documents_are_found_after_they_are_written_to_a_disk_segment()
    {
        var index = SearchHostFixture.NewName("many");
        await host.CreateReadyIndex(index);
        // 300 documents give postings of three blocks of 128; every third one also holds "third".
        var documents = Enumerable.Range(0, 300)
            .Select(i => ($"m{i}", "Text", i % 3 == 0 ? $"common third item{i}" : $"common item{i}"))
            .ToArray();
        await host.Index(index, documents);
        (await host.Client.GetAsync($"api/v1/search/flush?index={index}")).EnsureSuccessStatusCode();

        // count=1000 asks for more hits than the 300 documents, so none is cut off.
        var all = await host.Json($"api/v1/search?index={index}&text=common&count=1000");
        Assert.Equal(300, all.GetProperty("TotalHits").GetInt64());
        var both = await host.Json($"api/v1/search?index={index}&text=" + Uri.EscapeDataString("common & third") + "&count=1000");
        // i % 3 == 0 holds for 100 of the values 0 to 299, so documents holding both common and
        // third number 100.
        Assert.Equal(100, both.GetProperty("TotalHits").GetInt64());
        // item150 is searched as a whole term, so only m150 matches.
        Assert.Equal(["m150"], await host.Search(index, "item150"));
        await host.Client.DeleteAsync($"api/v1/search/drop?name={index}");
    }

    [Fact]
    public async Task A_date_window_in_the_full_search_finds_the_documents_stamped_inside_it()
    {
        var index = SearchHostFixture.NewName("window");
        await host.CreateReadyIndex(index);
        // Three documents with the same text; two are stamped inside the window and one after its
        // end.
        var items = new[] { ("in1", 2021), ("in2", 2029), ("out", 2031) }.Select(x => new
            { Id = x.Item1, Timestamp = new DateTime(x.Item2, 1, 1, 0, 0, 0, DateTimeKind.Utc), Fields = new[] { new { Name = "Text", Value = "dated report" } } });
        (await host.Client.PostAsJsonAsync("api/v1/search/indexing", new { IndexName = index, Items = items })).EnsureSuccessStatusCode();
        // The window starts before the first stamp and ends between the second and the third; no
        // stamp falls on either end.
        var request = new SearchDocumentRequest { IndexName = index, Query = "report", Field = "*", StartTimestamp = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), EndTimestamp = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) };

        var post = await host.Client.PostAsJsonAsync("api/v1/search", request);
        var hits = JsonDocument.Parse(await post.Content.ReadAsStringAsync()).RootElement.GetProperty("hits");
        Assert.Equal(["in1", "in2"], hits.EnumerateArray().Select(x => x.GetProperty("ID").GetString()).OrderBy(x => x));
        // The same request sent through the REST client to the host's real address must give the
        // same two hits.
        Assert.Equal(["in1", "in2"], new SearchService(host.Address).Search(request).Hits.Select(x => x.Id).OrderBy(x => x));
    }

    [Fact]
    public async Task A_short_search_over_several_indexes_returns_at_most_count_hits()
    {
        var prefix = SearchHostFixture.NewName("multi");
        await host.CreateReadyIndex(prefix + "a");
        await host.CreateReadyIndex(prefix + "b");
        await host.Index(prefix + "a", ("a1", "Text", "shared word"), ("a2", "Text", "shared word"));
        await host.Index(prefix + "b", ("b1", "Text", "shared word"), ("b2", "Text", "shared word"));

        // The name ends with "*" and so covers both indexes, which hold four matches together;
        // Count = 3 must cap the merged short result at three.
        var post = await host.Client.PostAsJsonAsync("api/v1/search", new { IndexName = prefix + "*", Query = "shared", Field = "*", IsShort = true, Count = 3 });
        post.EnsureSuccessStatusCode();
        Assert.Equal(3, JsonDocument.Parse(await post.Content.ReadAsStringAsync()).RootElement.GetProperty("hits").GetArrayLength());
    }

    [Fact]
    public async Task A_search_without_a_count_takes_the_hits_the_index_was_asked_for()
    {
        var index = SearchHostFixture.NewName("nocount");
        await host.CreateReadyIndex(index);
        await host.Index(index, ("n1", "Text", "plain word"), ("n2", "Text", "plain word"));
        // The manager is taken from the host's services and called in process without HTTP; the
        // request sets no Count.
        var manager = host.Services.GetRequiredService<ISearchServiceManager>();

        // Both the full and the short search must still return both documents, so a missing count
        // is not read as zero hits.
        foreach (var isShort in new[] { false, true })
            Assert.Equal(2, manager.Search(new Core.Indexes.Requests.SearchDocumentRequest { IndexName = index, Query = "plain", Field = "*", IsShort = isShort }).Documents.Count);
    }

    [Fact]
    public async Task Short_search_pages_by_offset_and_refuses_a_call_without_an_index()
    {
        var index = SearchHostFixture.NewName("short");
        await host.CreateReadyIndex(index);
        await host.Index(index, ("s1", "Text", "shared word one"), ("s2", "Text", "shared word two"), ("s3", "Text", "shared word three"));

        // Offset 2 skips two of the three matches, leaving one.
        var page = await host.Json($"api/v1/search/short?index={index}&text=shared&count=10&offset=2");
        Assert.Equal(1, page.GetProperty("hits").GetArrayLength());
        // A short search with no index parameter answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.GetAsync("api/v1/search/short?text=shared")).StatusCode);
        await host.Client.DeleteAsync($"api/v1/search/drop?name={index}");
    }

    [Fact]
    public async Task A_posted_search_pages_by_offset()
    {
        var index = SearchHostFixture.NewName("paged");
        await host.CreateReadyIndex(index);
        await host.Index(index, ("p1", "Text", "shared word one"), ("p2", "Text", "shared word two"), ("p3", "Text", "shared word three"));

        foreach (var isShort in new[] { false, true })
        {
            // With Count 10 and Offset 2 over three matches, the full and the short POST must each
            // return one hit.
            var post = await host.Client.PostAsJsonAsync("api/v1/search", new { IndexName = index, Query = "shared", Field = "*", IsShort = isShort, Count = 10, Offset = 2 });
            Assert.Equal(1, JsonDocument.Parse(await post.Content.ReadAsStringAsync()).RootElement.GetProperty("hits").GetArrayLength());
        }
    }

    [Fact]
    public async Task Searching_an_index_that_does_not_exist()
    {
        var missing = SearchHostFixture.NewName("nosuch");
        // GET and short search look the index up and fail with an empty 500 reply.
        var get = await host.Client.GetAsync($"api/v1/search?index={missing}&text=dog");
        Assert.Equal(HttpStatusCode.InternalServerError, get.StatusCode);
        Assert.Equal(string.Empty, await get.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.InternalServerError, (await host.Client.GetAsync($"api/v1/search/short?index={missing}&text=dog")).StatusCode);
        // A POST search for an unknown name is answered by the in-memory index, which is empty.
        var post = await host.Client.PostAsJsonAsync("api/v1/search", new { IndexName = missing, Query = "dog", Field = "*" });
        post.EnsureSuccessStatusCode();
        Assert.Equal(0, JsonDocument.Parse(await post.Content.ReadAsStringAsync()).RootElement.GetProperty("TotalHits").GetInt64());
        // A POST search without a query is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsJsonAsync("api/v1/search", new { IndexName = missing, Field = "*" })).StatusCode);
    }

    /// <summary>
    /// Static, because xUnit makes a new class instance for each case, and the theory cases must
    /// all reuse one index.
    /// </summary>
    private static string _syntaxIndex;
    /// <summary>
    /// Allows one caller at a time, so concurrent cases cannot both see null and build two indexes.
    /// </summary>
    private static readonly SemaphoreSlim SyntaxLock = new(1, 1);

    /// <summary>
    /// One index shared by the syntax cases, filled once.
    /// </summary>
    private async Task<string> SyntaxIndex()
    {
        await SyntaxLock.WaitAsync();
        try
        {
            // Only the first caller builds the index; later ones return the stored name.
            if (_syntaxIndex == null)
            {
                var index = SearchHostFixture.NewName("syntax");
                await host.CreateReadyIndex(index);
                await host.Index(index,
                    ("ru", "Text", "Быстрая коричневая лиса прыгает через ленивую собаку"),
                    ("en", "Text", "The quick brown fox jumps over the lazy dog"));
                // pet has a Russian Title and an English Text, which lets the field-limit test
                // tell the fields apart; it is posted directly because host.Index sends one field
                // per document.
                var pet = new { Id = "pet", Fields = new[] { new { Name = "Title", Value = "Ленивая собака" }, new { Name = "Text", Value = "a dog sleeps" } } };
                (await host.Client.PostAsJsonAsync("api/v1/search/indexing", new { IndexName = index, Items = new[] { pet } })).EnsureSuccessStatusCode();
                // Set only after all documents are indexed, so a failed build leaves it null and
                // the next caller builds again.
                _syntaxIndex = index;
            }
            return _syntaxIndex;
        }
        finally
        {
            // Released in finally, so a failed build does not block the remaining cases.
            SyntaxLock.Release();
        }
    }
}
