/*
 * Starts a search host in-process, points a document search service at it through an in-memory
 * service-registry entry, then indexes one uploaded document and checks which queries find it. The
 * shared files host supplies the user, the root folder, the upload and the document repository.
 */
using Bralanor.Search.Api.Host;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Service.Registry.Common;
using TORTELIO.Storage.Server.Dal.Files;
using TORTELIO.Storage.Server.Dal.Files.Entities;
using TORTELIO.Storage.Server.Services.Impl.Contacts;
using TORTELIO.Storage.Server.Services.Impl.Searcher;

namespace TORTELIO.Storage.Services.Files.Tests;

[Collection("files")]
public class SearchTests(FilesHost host)
{
    /// <summary>
    /// Against the search host (010) on a loopback port, built behind its licence check.
    /// </summary>
    [Fact]
    public void IndexedDocumentsAreFoundByTheirTextOrName()
    {
        using var searchHost = new WebApplicationFactory<Program>();
        // With port 0 Kestrel picks a free port, and the client's base address read below carries
        // that port.
        searchHost.UseKestrel(0);
        searchHost.StartServer();
        var nodes = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["serviceRegistry:SearchService"] = searchHost.CreateClient().BaseAddress.ToString().TrimEnd('/')
        }).Build();
        var search = new SearchDocumentService(new ServiceRegistryFactory(nodes), host.Get<IDocumentRepository>());

        var user = host.NewUser();
        // A guid's first ten hex characters make a word that no other document is expected to
        // contain.
        var word = "w" + Guid.NewGuid().ToString("N")[..10];
        var doc = host.Upload(user, host.Root(user, DirectoryType.MyDocuments).Id, "budget.txt", "text");
        search.Indexing(doc, $"the {word} of the year");

        // The word is only in the indexed text, not in the name budget.txt. A search over all
        // fields finds exactly this document, a name-only search finds nothing, and a blank query
        // returns nothing.
        Assert.Equal(new[] { doc.Id }, search.Search(word, user.Id, SearchField.All).Select(x => x.Id));
        Assert.Empty(search.Search(word, user.Id, SearchField.Name));
        Assert.Empty(search.Search(" ", user.Id, SearchField.All));
    }
}
