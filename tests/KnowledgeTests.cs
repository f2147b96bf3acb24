/*
 * Checks that KnowledgeService turns a folder tree into searchable text chunks and saves them, so
 * that a fresh instance can Load them and Clear empties the saved copy too. The second test fixes
 * the chunk width and overlap, and the order of search results.
 */
namespace LLMForgeUltimate.Tests;

public class KnowledgeTests
{
    static string NewFolder() => Directory.CreateTempSubdirectory("aird-docs-").FullName;

    [Fact]
    public async Task IndexSearchLoadAndClear()
    {
        var folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "Quantization shrinks model weights.");
        File.WriteAllText(Path.Combine(folder, "sub", "guide.md"), "# Guide\n\nPull a model, then   run it.");
        File.WriteAllText(Path.Combine(folder, "sub", "page.html"), "<html><body><p>Context <b>window</b> size</p></body></html>");
        File.WriteAllText(Path.Combine(folder, "data.pdf"), "binary");

        var knowledge = new KnowledgeService();
        // Each short file fits in one chunk, so three files give three chunks. data.pdf is only
        // reported back as skipped, by its full path.
        var (files, chunks, skipped) = await knowledge.IndexFolderAsync(folder);
        Assert.Equal((3, 3), (files, chunks));
        Assert.Equal(Path.Combine(folder, "data.pdf"), Assert.Single(skipped));
        // HTML tags are stripped, and runs of whitespace, newlines included, collapse to single
        // spaces, as the expected texts show.
        Assert.Contains(knowledge.Chunks, c => c.Text == "Context window size");
        Assert.Contains(knowledge.Chunks, c => c.Text == "# Guide Pull a model, then run it.");

        var loaded = new KnowledgeService();
        loaded.Load();
        // The texts are compared sorted because the loaded order need not match the indexing
        // order.
        Assert.Equal(knowledge.Chunks.Select(c => c.Text).Order(), loaded.Chunks.Select(c => c.Text).Order());
        Assert.Equal("Context window size", Assert.Single(loaded.Search("window")).Text);

        loaded.Clear();
        var afterClear = new KnowledgeService();
        afterClear.Load();
        Assert.Empty(afterClear.Chunks);
    }

    [Fact]
    public async Task ChunksOverlapAndSearchRanksByHits()
    {
        var folder = NewFolder();
        // With 2500 letters, chunks are 1200 wide and start every 1050, so they cover 0–1200,
        // 1050–2250 and 2100–2500, each overlapping the one before by 150.
        var text = string.Concat(Enumerable.Range(0, 2500).Select(i => (char)('a' + i % 26)));
        File.WriteAllText(Path.Combine(folder, "long.txt"), text);
        File.WriteAllText(Path.Combine(folder, "one.txt"), "llama llama alpaca");
        File.WriteAllText(Path.Combine(folder, "two.txt"), "llama is an animal");
        File.WriteAllText(Path.Combine(folder, "none.txt"), "an ox is");

        var knowledge = new KnowledgeService();
        await knowledge.IndexFolderAsync(folder);
        var chunks = knowledge.Chunks.Where(c => c.Source.EndsWith("long.txt")).ToList();
        Assert.Equal([text[..1200], text.Substring(1050, 1200), text[2100..]], chunks.Select(c => c.Text));
        Assert.Equal([0, 1, 2], chunks.Select(c => c.Index));

        // The query matches regardless of case. one.txt holds llama twice and comes before
        // two.txt, while none.txt, which shares only the query's two-letter words, is expected to
        // be left out.
        var hits = knowledge.Search("LLAMA an ox is");
        Assert.Equal(["one.txt", "two.txt"], hits.Select(c => Path.GetFileName(c.Source)));
    }
}
