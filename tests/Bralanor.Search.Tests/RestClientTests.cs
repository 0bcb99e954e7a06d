/*
 * Drives the search host through its typed REST client, SearchService, pointed at the fixture's
 * Kestrel address rather than the in-memory test client. The first test takes one index through
 * creation, single and bulk indexing, several search forms, id lookups, deletion and every
 * administration call. The second covers an unknown index and a null address. The client's calls
 * are synchronous, so readiness is polled with Thread.Sleep in WaitReady.
 */
using Bralanor.Search.Core.Rest;
using Bralanor.Search.Core.Rest.Entities;

namespace Bralanor.Search.Tests;

/// <summary>
/// The REST client of the search server (part 006) against the running host.
/// </summary>
[Collection(SearchHostCollection.Name)]
public sealed class RestClientTests(SearchHostFixture host)
{
    [Fact]
    public void Client_calls_reach_the_host_and_return_its_answers()
    {
        // host.Address is the fixture client's base address on the Kestrel loopback port, so the
        // client's own HTTP calls reach the same host.
        var client = new SearchService(host.Address);
        var index = SearchHostFixture.NewName("client");
        Assert.False(string.IsNullOrEmpty(client.GetVersion()));

        client.CreateIndex(index);
        WaitReady(client, index);
        Assert.True(client.IsExists(index));
        // The single-document request carries Title and Text, while the bulk request below sets
        // only the field named by SearchService.ContentField; the later searches need both shapes
        // indexed.
        client.Indexing(new SingleDocumentRequest { IndexName = index, Id = "c1", Title = "Отчёт", Text = "квартальный отчёт о продажах" });
        client.Indexing(new IndexingDocumentBulkRequest
        {
            IndexName = index,
            Items =
            [
                new IndexDocumentData { Id = "c2", Fields = [new IndexFieldData(SearchService.ContentField, "sales report for the quarter")] },
                new IndexDocumentData { Id = "c3", Fields = [new IndexFieldData(SearchService.ContentField, "weekly sales")] }
            ]
        });

        // Only c2 and c3 hold the word sales; ids are sorted because hit order is not asserted.
        Assert.Equal(["c2", "c3"], client.Search(index, "sales").Hits.Select(x => x.Id).OrderBy(x => x));
        // The POST form with Field "*" and Count 10 finds only c1, the sole document holding the
        // Cyrillic query word.
        var posted = client.Search(new SearchDocumentRequest { IndexName = index, Query = "отчёт", Field = "*", Count = 10 });
        Assert.Equal("c1", Assert.Single(posted.Hits).Id);
        Assert.Equal("c1", Assert.Single(client.ShortSearch(index, "квартальный", field: SearchService.ContentField).Hits).Id);
        // ParseQuery returns the parsed query as text, in which the term appears upper-cased.
        Assert.Contains("QUARTER", client.ParseQuery("quarter"));

        // c9 was never indexed, so both GetByIds and GetExistingIds return only the ids that
        // exist.
        Assert.Equal(["c1", "c2"], client.GetByIds(new GetDocumentRequest { IndexName = index, Ids = ["c1", "c2", "c9"] }).Ids.OrderBy(x => x));
        Assert.Equal(["c3"], client.GetExistingIds(index, ["c3", "c9"]));
        client.DeleteDocument(new DeleteDocumentRequest { IndexName = index, Ids = ["c3"] });
        // After c3 is deleted, c2 is the only match for sales.
        Assert.Equal(["c2"], client.Search(index, "sales").Hits.Select(x => x.Id));

        client.Flush(index);
        // GetState returns one entry for the index; its Total is 2 because one of the three
        // documents was deleted.
        var state = Assert.Single(client.GetState(index));
        Assert.Equal(2, state.Total);
        Assert.Equal(Core.Rest.Entities.IndexState.Ready, state.State);
        Assert.Contains(client.GetInfo(), x => x.Name == index.ToUpperInvariant());
        client.Close(index);
        client.Reindex(index);
        client.Clear();
        client.DropAndCreateIndex(index);
        client.DropIndex(index);
        Assert.False(client.IsExists(index));
    }

    [Fact]
    public void Client_on_an_index_that_does_not_exist()
    {
        var client = new SearchService(host.Address);
        var missing = SearchHostFixture.NewName("clientmissing");
        // The host answers 500 to a search of an unknown index; the client throws with the status.
        var error = Assert.Throws<Exception>(() => client.Search(missing, "anything"));
        Assert.Contains("(500)", error.Message);
        // Asking whether an unknown index is ready creates it.
        Assert.False(client.IsReady(missing));
        // Since IsReady created the index, it now exists and is dropped here; the fixture did not
        // record this name and would not drop it at the end.
        Assert.True(client.IsExists(missing));
        client.DropIndex(missing);
        // A null address is refused at construction with ArgumentException.
        Assert.Throws<ArgumentException>(() => new SearchService((string)null));
    }

    private static void WaitReady(SearchService client, string index)
    {
        // Polls up to 100 times at 100 ms, about ten seconds, and returns quietly on timeout, so a
        // slow index shows up only in the assertions that follow.
        for (var i = 0; i < 100 && !client.IsReady(index); i++)
            Thread.Sleep(100);
    }
}
