/*
 * Checks of the engine's small building blocks, each built directly without a host: a document
 * with no fields, a byte-keyed cascade dictionary, a string dictionary where one key is the prefix
 * of another, a query context told to exclude before anything was included, and the WaitAll
 * extension over a set of tasks.
 */
using Bralanor.Search.Core.Common.Dictionaries;
using Bralanor.Search.Core.Common.Extensions;
using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Searcher.Entities;

namespace Bralanor.Search.Tests;

public sealed class CoreStructuresTests
{
    [Fact]
    public void A_document_without_fields_has_no_field_by_name()
    {
        var doc = new IndexDocument("d1");

        // A field looked up by a missing name gives null instead of throwing, and the "*" pattern
        // gives an empty set.
        Assert.Null(doc["Text"]);
        Assert.Empty(doc.GetFields("*"));
    }

    [Fact]
    public void Setting_a_known_key_replaces_its_value()
    {
        var terms = new CascadeDataDictionaryByte<string>(256);
        terms["book"] = "first";
        terms["book"] = "second";

        Assert.Equal("second", terms["book"]);
        // Count stays 1 because the second write replaces the entry under "book" instead of adding
        // a second one.
        Assert.Equal(1, terms.Count);
    }

    [Fact]
    public void A_word_that_is_the_prefix_of_another_keeps_its_value()
    {
        // Both insertion orders are tried, so the shorter key must keep its value whether it is
        // added after the longer one or before it.
        var longFirst = new StringValueDictionary<string>();
        longFirst.Add("CAT", "cat");
        longFirst.Add("CA", "ca");
        var shortFirst = new StringValueDictionary<string>();
        shortFirst.Add("CA", "ca");
        shortFirst.Add("CAT", "cat");

        Assert.Equal("ca", longFirst["CA"]?.Value);
        Assert.Equal("ca", shortFirst["CA"]?.Value);
    }

    [Fact]
    public void Excluding_documents_before_any_are_found_finds_none()
    {
        var context = SearchQueryContext.Create();
        var excluded = new Dictionary<long, FindTermResult> { [1] = new FindTermResult { DocumentId = 1, TermIds = [] } };

        // MUST_NOT is the first clause, so there is no found set yet to remove from; the result
        // must stay empty and must not hold the excluded document.
        context.Add(excluded, Occur.MUST_NOT);

        Assert.False(context.FoundDocuments.FastAny());
    }

    [Fact]
    public void Waiting_on_a_failed_task_reports_the_error()
    {
        var tasks = new[] { Task.CompletedTask, Task.Run(() => throw new InvalidOperationException("disk full")) };

        // WaitAll does not throw on the failed task; it returns a flag and a text that carries the
        // task's exception message.
        var (isError, error) = tasks.WaitAll();

        Assert.True(isError);
        Assert.Contains("disk full", error);
    }
}
