/*
 * Checks of the in-memory indexes without a host. An import of an empty export must not reset the
 * ids already given out, the highlight service must find a two-word name after a repeated first
 * word, both in-memory indexes must work out their size without an error, and the query parser
 * with the search engine must pick the right documents out of four short texts. Documents are
 * built by one helper with a single Text field.
 */
using Bralanor.Search.Core;
using Bralanor.Search.Core.Common.Repositories;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes;
using Bralanor.Search.Core.Indexes.Requests;
using Bralanor.Search.Core.Terms;
using Bralanor.Search.Core.Terms.Selectors;

namespace Bralanor.Search.Tests;

/// <summary>
/// The in-memory indexes: ids kept across an import, entity names found in text, their size and
/// the query syntax over them.
/// </summary>
public sealed class MemoryIndexTests
{
    [Fact]
    public void Importing_an_empty_index_keeps_the_ids_already_given_out()
    {
        var index = new MemoryDocumentIndex();
        index.Save(new[] { Document("m1", "first"), Document("m2", "second"), Document("m3", "third") });
        using var empty = new MemoryStream();
        new MemoryDocumentIndex().Export(empty);

        // The three saved documents hold ids 0 to 2, as Get(1L) giving m2 shows; after the empty
        // import m4 must be added as a fourth document instead of replacing one, and id 1 must
        // still map to m2.
        index.Import(empty);
        index.Save(new[] { Document("m4", "fourth") });

        Assert.Equal(4, index.GetCount());
        Assert.Equal("m2", index.Get(1L).ExternalId);
    }

    [Fact]
    public void A_name_is_found_right_after_a_repeat_of_its_first_word()
    {
        var morphology = new DefaultMorphology(new IndexWordSelector());
        var service = new HighlightObjectService(morphology);
        service.AddRange([new HighlightObjectInfo { Id = "ny", Name = "New York", StrongSynonyms = ["new york"] }]);

        // The first "new" starts a match that the second "new" breaks; the name must still be
        // found from the second one.
        var result = service.Search("new new york");

        Assert.Contains("ny", result.FoundObjects.Keys);
    }

    [Fact]
    public void The_in_memory_indexes_tell_their_size()
    {
        // The highlight index is internal to the engine; its type is taken from the engine's assembly.
        var highlight = (IDocumentIndex)Activator.CreateInstance(typeof(HighlightObjectService).Assembly.GetType("Bralanor.Search.Core.Indexes.HighlightMemoryDocumentIndex")!)!;
        // Record.Exception gives null when the call does not throw, so only the absence of an
        // error is checked here, not the size returned.
        Assert.Null(Record.Exception(() => highlight.SizeOf()));
        Assert.Null(Record.Exception(() => new MemoryDocumentIndex().SizeOf()));
    }

    /// <summary>
    /// Expected ids are comma-separated and sorted, and an empty string means no hit. No text holds
    /// both cat and dog; fox stands after quick in every text, so fox ~1 quick finds none. In the
    /// last case en matches quick two words from fox, far does not since its quick and fox lie many
    /// words apart, and cat and pet come from sleeps.
    /// </summary>
    [Theory]
    [InlineData("cat AND dog", "")]
    [InlineData("fox ~1 quick", "")]
    [InlineData("quick ~2 fox OR sleeps", "cat,en,pet")]
    public void Query_syntax_selects_the_documents_of_an_in_memory_index(string query, string expected)
    {
        var engine = new SearchServiceEngine(new MemoryDocumentIndex());
        engine.Index(new[]
        {
            Document("en", "The quick brown fox jumps over the lazy dog"),
            Document("far", "a quick dog ran one two three miles from the fox"),
            Document("pet", "a dog sleeps"),
            Document("cat", "a cat sleeps")
        });

        // The query is parsed against the "*" field and the search runs over the same field.
        var result = engine.Search(new SearchQueryRequest { Query = engine.Parse(query, "*"), Field = "*" });

        Assert.Equal(expected.Split(',', StringSplitOptions.RemoveEmptyEntries), result.Documents.Select(x => x.ExternalId).OrderBy(x => x));
    }

    /// <summary>
    /// Builds a document whose only field is Text.
    /// </summary>
    private static IndexDocument Document(string id, string text)
    {
        var document = new IndexDocument(id);
        document.Add(new IndexField("Text", text));
        return document;
    }
}
