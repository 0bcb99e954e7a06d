using System.Text.Json;
using Dapper;
using TORTELIO.Storage.Server.Contracts.Contacts;

namespace TORTELIO.Storage.Processing.Tests;

/// <summary>
/// Reindex: the message the API host's Reindex/Email publishes makes the handler drop
/// and create the e-mail index of the search host and index every stored message again.
/// </summary>
[Collection(nameof(ProcessingHost))]
public sealed class ReindexJobsTests(ProcessingHost host)
{
    [Fact]
    public void ReindexEmailPutsTheStoredMessagesInANewEmailIndex()
    {
        var word = ProcessingHost.Unique("agenda");
        long id;
        using (var db = ProcessingHost.Open())
        {
            id = db.ExecuteScalar<long>(@"INSERT INTO public.""EmailMessages"" (""Subject"",""Body"",""From"",""To"",""Cc"",""Bcc"",""Date"",""FolderId"",""OwnerId"",""Uid"")
                VALUES (:word,'Quarterly plan','anna@example.com','boris@example.com','','',:date,-17,-17,:uid) RETURNING ""Id""",
                new { word, date = DateTime.UtcNow, uid = Random.Shared.NextInt64(1, long.MaxValue) });
        }

        host.Publish(new ReindexEmailMessage { DropOld = true });

        Assert.Equal(new[] { id.ToString() }, ProcessingHost.Wait(() => Search(word), x => x.Length > 0));
    }

    string[] Search(string text)
    {
        using var client = new HttpClient();
        var response = client.GetAsync($"{host.SearchAddress}/api/v1/search?index=EmailMessages&text={Uri.EscapeDataString(text)}").Result;
        if (!response.IsSuccessStatusCode)
            return [];
        var hits = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.GetProperty("hits");
        return hits.EnumerateArray().Select(x => x.GetProperty("ID").GetString()).ToArray();
    }
}
