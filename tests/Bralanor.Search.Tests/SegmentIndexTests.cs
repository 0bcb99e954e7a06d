using Bralanor.Search.Core.Documents;
using Bralanor.Search.Core.Indexes.Segments;
using Bralanor.Search.Core.Terms;

namespace Bralanor.Search.Tests;

/// <summary>
/// The segment index that keeps the host's documents: what survives a crash and a restart.
/// </summary>
public sealed class SegmentIndexTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bralanor-segment-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly SegmentIndexSettings _settings = new() { FlushInterval = TimeSpan.FromHours(1), MergeEnabled = false };

    [Fact]
    public void Saves_and_deletes_before_a_crash_are_replayed_from_the_log_and_kept_by_a_restart()
    {
        var folder = Path.Combine(_root, "live");
        var crashed = Path.Combine(_root, "crashed");
        using (var index = new SegmentDocumentIndex(folder, null, null, null, _settings))
        {
            index.Save(new[] { Document("w1", "первый документ"), Document("w2", "second document"), Document("w3", "third one") });
            index.Delete(["w1"]);
            // The files as a crash right now would leave them: nothing flushed, only the log.
            Copy(folder, crashed);
        }

        using (var replayed = new SegmentDocumentIndex(crashed, null, null, null, _settings))
        {
            Assert.Equal(["w2", "w3"], Ids(replayed));
            replayed.Flush();
            replayed.Delete(["w3"]);
        }

        // Closing wrote the segment, its deletes and the commit; a restart reads them back.
        using var restarted = new SegmentDocumentIndex(crashed, null, null, null, _settings);
        Assert.Equal(["w2"], Ids(restarted));
        Assert.Equal(1, restarted.GetCount());
    }

    [Fact]
    public void Imported_words_and_words_added_after_them_keep_their_ids_across_a_restart()
    {
        var folder = Path.Combine(_root, "terms");
        Directory.CreateDirectory(folder);
        using var exported = new MemoryStream();
        using var source = new FileTermRepository(Path.Combine(_root, "source"));
        source.Add(["alpha", "beta"]);
        source.Export(exported);
        using (var terms = new FileTermRepository(folder))
        {
            terms.Import(exported);
            terms.Add(["gamma"]);
            terms.Save();
        }

        using var restarted = new FileTermRepository(folder);
        Assert.Equal([0L, 1L, 2L], new[] { "ALPHA", "BETA", "GAMMA" }.Select(x => restarted.Get(x)?.Id ?? -1));
    }

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    private static string[] Ids(SegmentDocumentIndex index) =>
        index.Get(["w1", "w2", "w3"]).Select(x => x.ExternalId).OrderBy(x => x).ToArray();

    private static IndexDocument Document(string id, string text)
    {
        var document = new IndexDocument(id);
        document.Add(new IndexField("Text", text));
        return document;
    }

    private static void Copy(string source, string target)
    {
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
    }
}
