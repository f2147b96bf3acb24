/*
 * Reads .txt, .md and .html/.htm files under a folder, strips tags, collapses whitespace and cuts
 * each text into overlapping chunks. Indexing replaces the chunk list and saves it as
 * knowledge.json in the settings data directory, which Load reads back; Search ranks chunks by
 * hits of the query's words.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LLMForgeUltimate
{
    /// <summary>
    /// Simple keyword-retrieval RAG (no embedding model needed). Indexes .txt/.md/.html by chunking;
    /// scores chunks by term overlap and returns the best ones.
    /// </summary>
    public sealed class KnowledgeService
    {
        public List<KnowledgeChunk> Chunks { get; private set; } = new();

        /// <summary>
        /// Returns the number of files read, the chunk total, and the paths skipped for their
        /// extension or a failed read.
        /// </summary>
        public async Task<(int files, int chunks, List<string> skipped)> IndexFolderAsync(
            string folder, int chunkSize = 1200, CancellationToken ct = default)
        {
            var chunks = new List<KnowledgeChunk>();
            var skipped = new List<string>();
            int files = 0;
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                ct.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".txt" && ext != ".md" && ext != ".html" && ext != ".htm") { skipped.Add(file); continue; }
                try
                {
                    var text = await File.ReadAllTextAsync(file, ct);
                    if (ext == ".html" || ext == ".htm")
                        text = Regex.Replace(text, "<[^>]+>", " ");
                    text = Regex.Replace(text, @"\s+", " ").Trim();
                    // Chunks overlap by 150 characters, with a step of at least 200; for the
                    // default 1200 and 2500 characters of text they start at 0, 1050 and 2100, the
                    // last holding 400.
                    for (int i = 0, idx = 0; i < text.Length; i += Math.Max(200, chunkSize - 150), idx++)
                    {
                        var part = text.Substring(i, Math.Min(chunkSize, text.Length - i));
                        chunks.Add(new KnowledgeChunk(file, idx, part, null));
                    }
                    files++;
                }
                catch { skipped.Add(file); }
            }
            Chunks = chunks;
            Save();
            return (files, chunks.Count, skipped);
        }

        public List<KnowledgeChunk> Search(string query, int topK = 5)
        {
            // Only runs of three or more letters or digits become terms, so "AI is" finds nothing.
            var terms = Regex.Matches(query.ToLowerInvariant(), @"[a-z0-9]{3,}")
                             .Select(m => m.Value).Distinct().ToArray();
            // Chunks without hits are dropped, and equal scores are ordered by source path.
            return Chunks.Select(c =>
                {
                    var lower = c.Text.ToLowerInvariant();
                    // Hits are substring counts, so "cat" also scores inside "locate".
                    int score = terms.Sum(t => Regex.Matches(lower, Regex.Escape(t)).Count);
                    return (c, score);
                })
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score).ThenBy(x => x.c.Source)
                .Take(topK).Select(x => x.c).ToList();
        }

        public void Load()
        {
            // A missing file keeps the current chunks; an unreadable or malformed one empties
            // them.
            try
            {
                var path = Path.Combine(SettingsStore.DataDirectory, "knowledge.json");
                if (File.Exists(path))
                    Chunks = JsonSerializer.Deserialize<List<KnowledgeChunk>>(File.ReadAllText(path)) ?? new();
            }
            catch { Chunks = new(); }
        }

        /// <summary>
        /// Also overwrites the saved file with an empty list.
        /// </summary>
        public void Clear() { Chunks = new(); Save(); }

        private void Save()
        {
            Directory.CreateDirectory(SettingsStore.DataDirectory);
            File.WriteAllText(Path.Combine(SettingsStore.DataDirectory, "knowledge.json"),
                JsonSerializer.Serialize(Chunks));
        }
    }
}
