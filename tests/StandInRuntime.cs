using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LLMForgeUltimate.Tests;

/// <summary>
/// Starts stubs/ollama serve on a free loopback port, puts stubs/ on PATH and OLLAMA_HOST at it
/// for the command line, and stops it at the end.
/// </summary>
public sealed class StandInRuntime : IDisposable
{
    public string Endpoint { get; }
    readonly Process server;

    public StandInRuntime()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "stubs", "ollama"))) root = root.Parent!;
        var stubs = Path.Combine(root.FullName, "stubs");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Endpoint = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("OLLAMA_HOST", $"127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        server = Process.Start(new ProcessStartInfo("python3", [Path.Combine(stubs, "ollama"), "serve"]) { RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try { http.GetStringAsync(Endpoint + "/api/version").Wait(); return; }
            catch when (tries < 100) { Thread.Sleep(100); }
        }
    }

    public void Dispose() { server.Kill(); server.Dispose(); }
}
