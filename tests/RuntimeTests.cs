/*
 * Drives RuntimeService against the HTTP server and command line that the StandInRuntime fixture
 * starts: snapshots, generation, pulls with progress, copy and delete with their log lines, and
 * child processes. xUnit shares one fixture across the class but builds a new instance per test,
 * so service and log are fresh each time while models pulled earlier stay on the server.
 */
namespace LLMForgeUltimate.Tests;

public class RuntimeTests(StandInRuntime runtime) : IClassFixture<StandInRuntime>
{
    readonly RuntimeService service = new();
    readonly List<string> log = [];
    string Endpoint => runtime.Endpoint;

    /// <summary>
    /// Records each Report synchronously, in call order. Progress&lt;T&gt; would post callbacks
    /// through the captured context, and they could arrive after PullAsync returns.
    /// </summary>
    sealed class Recorder : IProgress<double>
    {
        public readonly List<double> Values = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task SnapshotShowsOfflineThenPulledAndRunningModels()
    {
        // Nothing is expected to answer here, so the snapshot reports offline with version
        // "unavailable" and an error instead of throwing.
        var offline = await service.SnapshotAsync("http://127.0.0.1:9");
        Assert.False(offline.Online);
        Assert.Equal("unavailable", offline.Version);
        Assert.NotEmpty(offline.Error);

        await service.PullAsync(Endpoint + "/", "snap:7b", null, default);
        var snapshot = await service.SnapshotAsync(Endpoint);
        Assert.True(snapshot.Online);
        Assert.Equal("0.1.0-stand-in", snapshot.Version);
        var model = Assert.Single(snapshot.Models, m => m.Name == "snap:7b");
        Assert.True(model.Size > 0);
        Assert.Equal("sha256:" + Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData("snap:7b"u8)), model.Digest);
        Assert.Equal(("snap", "Q4_0"), (model.Family, model.Quantization));
        Assert.NotNull(model.Modified);
        // A pulled model is listed but is not running until GenerateAsync loads it.
        Assert.DoesNotContain(snapshot.Running, r => r.Name == "snap:7b");

        await service.GenerateAsync(Endpoint, "snap:7b", "hello");
        var running = Assert.Single((await service.SnapshotAsync(Endpoint)).Running, r => r.Name == "snap:7b");
        Assert.Equal(model.Size, running.Size);
        Assert.True(running.Expires > DateTime.UtcNow);
    }

    [Fact]
    public async Task GenerateReadsTextTokensAndSpeed()
    {
        await service.PullAsync(Endpoint, "gen:1b", null, default);
        // The echoed text is expected with the prompt's double space collapsed, and with the
        // system prompt set the counts are (6, 4). Passing a context of 3 gives 3 prompt tokens.
        var result = await service.GenerateAsync(Endpoint, "gen:1b", "tell me  about llamas", "Be brief.");
        Assert.True(result.Success, result.Error);
        Assert.Equal("tell me about llamas", result.Text);
        Assert.Equal((6, 4), (result.PromptTokens, result.OutputTokens));
        Assert.True(result.TokensPerSecond > 0);
        Assert.Equal(3, (await service.GenerateAsync(Endpoint, "gen:1b", "tell me about llamas", "", context: 3)).PromptTokens);

        // An unknown model comes back as a failed result carrying the 404 status, whereas failures
        // in pull and delete throw HttpRequestException.
        var missing = await service.GenerateAsync(Endpoint, "missing:1b", "hello");
        Assert.False(missing.Success);
        Assert.Contains("404", missing.Error);
    }

    [Fact]
    public async Task PullReportsRisingProgressAndLogsEachStatus()
    {
        service.Log += log.Add;
        var progress = new Recorder();
        var last = await service.PullAsync(Endpoint, "pull:3b", progress, default);
        Assert.Contains("success", last);
        Assert.True(progress.Values.Count > 2);
        // Progress must never fall: the values equal their own sorted order, and the last one is
        // 100.
        Assert.Equal(progress.Values.Order(), progress.Values);
        Assert.Equal(100, progress.Values[^1]);
        Assert.All(log, line => Assert.Matches(@"^\d\d:\d\d:\d\d  Pull pull:3b: ", line));
        Assert.EndsWith("Pull pull:3b: pulling manifest", log[0]);
        Assert.EndsWith("Pull pull:3b: success", log[^1]);

        await Assert.ThrowsAsync<HttpRequestException>(() => service.PullAsync(Endpoint, "bad name!", null, default));
    }

    [Fact]
    public async Task CopyThenDeleteFollowInTagsAndLog()
    {
        service.Log += log.Add;
        await service.PullAsync(Endpoint, "orig:1b", null, default);
        log.Clear();
        await service.CopyAsync(Endpoint, "orig:1b", "copy:1b");
        Assert.Contains((await service.SnapshotAsync(Endpoint)).Models, m => m.Name == "copy:1b");
        await service.DeleteAsync(Endpoint, "orig:1b");
        var names = (await service.SnapshotAsync(Endpoint)).Models.Select(m => m.Name).ToList();
        Assert.Contains("copy:1b", names);
        Assert.DoesNotContain("orig:1b", names);
        // Each log line starts with an HH:MM:SS stamp and two spaces, 10 characters in all, which
        // l[10..] strips.
        Assert.Equal(["Copied orig:1b to copy:1b.", "Deleted model orig:1b."], log.Select(l => l[10..]));

        // Deleting a model that is already gone throws and adds no log line.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.DeleteAsync(Endpoint, "orig:1b"));
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public async Task CommandLineListsModelsAndRejectsUnknownCommands()
    {
        await service.PullAsync(Endpoint, "cli:2b", null, default);
        var (ok, output) = await service.RunOllamaAsync("list");
        Assert.True(ok, output);
        Assert.Contains("cli:2b", output);
        Assert.False((await service.RunOllamaAsync("frobnicate")).ok);

        var marker = Path.Combine(Path.GetTempPath(), "aird-cancel-" + Guid.NewGuid());
        // The token cancels after 300 ms, before the one-second sleep ends. If cancelling left the
        // child running, it would create the marker during the 1500 ms wait.
        using (var cts = new CancellationTokenSource(300))
            Assert.False((await RuntimeService.RunProcessAsync("sh", $"-c \"sleep 1; touch '{marker}'\"", cts.Token)).ok);
        await Task.Delay(1500);
        Assert.False(File.Exists(marker), "the cancelled child kept running");

        var folder = Directory.CreateTempSubdirectory("aird-path-").FullName;
        File.WriteAllText(Path.Combine(folder, "tool.exe"), "");
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // PATH holds a missing folder and an entry padded with spaces, and tool.exe is still
            // expected to be found. The old PATH is restored because the variable is process-wide
            // and the other tests need the fixture's stubs entry.
            Environment.SetEnvironmentVariable("PATH", "/no/such/folder; " + folder + " ");
            Assert.Equal(Path.Combine(folder, "tool.exe"), RuntimeService.FindExecutable("tool.exe"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
