/*
 * Keeps user settings as indented JSON under the per-user local application data folder, and can
 * add or remove a per-user Windows Run entry that starts the program with a --startup flag.
 * RuntimeService sends every request to the local runtime through one shared HttpClient and
 * reports progress through its Log event, each message prefixed with the time. SnapshotAsync and
 * GenerateAsync catch their own errors and return them in a result object, while pulling, deleting
 * and copying throw on any non-success status. The runtime's command-line tool runs as a hidden
 * child process whose output is captured. SplashWindow is shown, animated and closed by a single
 * awaited call.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Microsoft.Win32;

namespace LLMForgeUltimate;

public static class SettingsStore
{
    /// <summary>
    /// Load and Save share this folder, and only Save creates it.
    /// </summary>
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALDETIX Software", "LLMForge Ultimate");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    public static string DataDirectory => Dir;

    public static ForgeSettings Load()
    {
        try
        {
            // A missing file, a JSON null literal and any read or parse error all yield default
            // settings, so a damaged file is overwritten by the next Save.
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<ForgeSettings>(File.ReadAllText(FilePath)) ?? new ForgeSettings() : new ForgeSettings();
        }
        catch
        {
            return new ForgeSettings();
        }
    }

    public static void Save(ForgeSettings s)
    {
        // Load never creates the folder, so Save must. Write errors are not caught here and reach
        // the caller.
        Directory.CreateDirectory(Dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// If the Run key cannot be opened, key is null and nothing changes. The path is quoted so that
    /// a path containing spaces stays one argument ahead of --startup.
    /// </summary>
    public static void SetStartup(bool enabled)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        if (enabled)
        {
            key?.SetValue("LLMForge Ultimate", "\"" + Environment.ProcessPath + "\" --startup");
        }
        else
        {
            // Passing false means no exception is thrown when the value is already absent.
            key?.DeleteValue("LLMForge Ultimate", false);
        }
    }
}

public sealed class RuntimeService
{
    /// <summary>
    /// A single client serves every call. The 90 second timeout means a slow non-streamed
    /// generation ends as a failed result rather than hanging.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(90) };
    public event Action<string>? Log;
    /// <summary>
    /// Messages look like the time as HH:mm:ss, then two spaces, then the text.
    /// </summary>
    private void Note(string s) => Log?.Invoke($"{DateTime.Now:HH:mm:ss}  {s}");

    public async Task<RuntimeSnapshot> SnapshotAsync(string endpoint, CancellationToken ct = default)
    {
        try
        {
            endpoint = endpoint.TrimEnd('/');
            // The version lookup is best effort: a failed call, a non-success status or a missing
            // field leaves "unknown" and does not mark the runtime unavailable.
            string version = "unknown";
            try { using var vr = await http.GetAsync(endpoint + "/api/version", ct); if (vr.IsSuccessStatusCode) { using var doc = JsonDocument.Parse(await vr.Content.ReadAsStringAsync(ct)); version = doc.RootElement.TryGetProperty("version", out var vv) ? vv.GetString() ?? "unknown" : "unknown"; } } catch { }
            // The tags call is the one required request. A non-success status throws to the outer
            // catch, which returns a not-ok snapshot reading "unavailable" with empty lists and
            // the exception message.
            using var tags = await http.GetAsync(endpoint + "/api/tags", ct);
            tags.EnsureSuccessStatusCode();
            var models = new List<OllamaModel>();
            using (var doc = JsonDocument.Parse(await tags.Content.ReadAsStringAsync(ct)))
            {
                foreach (var m in doc.RootElement.GetProperty("models").EnumerateArray())
                {
                    // A default JsonElement has kind Undefined, and TryGetProperty would throw on
                    // it, which is why the kind checks come before the family and quantization
                    // lookups.
                    var details = m.TryGetProperty("details", out var d) ? d : default;
                    // Missing fields fall back: size becomes 0, digest "", modified time null, and
                    // family and quantization "".
                    models.Add(new OllamaModel(m.GetProperty("name").GetString() ?? "", m.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0, m.TryGetProperty("digest", out var dg) ? dg.GetString() ?? "" : "", m.TryGetProperty("modified_at", out var mod) && mod.TryGetDateTime(out var dt) ? dt : null, details.ValueKind!=JsonValueKind.Undefined && details.TryGetProperty("family", out var f)?f.GetString()??"":"", details.ValueKind!=JsonValueKind.Undefined && details.TryGetProperty("quantization_level", out var q)?q.GetString()??"":""));
                }
            }
            var running = new List<RunningModel>();
            // The loaded-model list is best effort. Any exception, including cancellation or a
            // failure part way through, is swallowed, keeping whatever entries were already added
            // while the snapshot still reports success.
            try { using var resp = await http.GetAsync(endpoint + "/api/ps", ct); if (resp.IsSuccessStatusCode) { using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct)); foreach (var r in doc.RootElement.GetProperty("models").EnumerateArray()) running.Add(new RunningModel(r.GetProperty("name").GetString() ?? "", r.TryGetProperty("size", out var s) ? s.GetInt64() : 0, r.TryGetProperty("size_vram", out var v) ? v.GetInt64() : 0, r.TryGetProperty("expires_at", out var e) && e.TryGetDateTime(out var ea) ? ea : null)); } } catch { }
            return new RuntimeSnapshot(true, version, models, running, "");
        }
        catch (Exception ex) { return new RuntimeSnapshot(false, "unavailable", new List<OllamaModel>(), new List<RunningModel>(), ex.Message); }
    }

    /// <summary>
    /// Never throws, because errors, timeouts and cancellation become a failed result carrying the
    /// elapsed milliseconds. context is sent as num_ctx, and stream=false makes the runtime answer
    /// with a single JSON object.
    /// </summary>
    public async Task<GenerationResult> GenerateAsync(string endpoint, string model, string prompt, string system = "", int context = 4096, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var body = new { model, prompt, system, stream = false, options = new { num_ctx = context } };
            using var response = await http.PostAsJsonAsync(endpoint.TrimEnd('/') + "/api/generate", body, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            response.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(raw);
            // Tokens per second is eval_count divided by eval_duration converted from nanoseconds.
            // For example, 120 tokens over 2,400,000,000 ns is 2.4 s, giving 50. The value is null
            // when the duration is missing or zero. The elapsed milliseconds are wall time,
            // including network.
            var root=doc.RootElement;var text=root.TryGetProperty("response",out var rp)?rp.GetString()??"":"";var evalCount=root.TryGetProperty("eval_count",out var ec)?ec.GetInt64():0;var dur=root.TryGetProperty("eval_duration",out var ed)?ed.GetInt64():0;double? tps=dur>0?evalCount/(dur/1e9):null;var promptEval=root.TryGetProperty("prompt_eval_count",out var pe)?pe.GetInt64():0;return new GenerationResult(true,text,promptEval,evalCount,sw.Elapsed.TotalMilliseconds,tps,"");
        }
        catch (Exception ex) { return new GenerationResult(false, "", 0, 0, sw.Elapsed.TotalMilliseconds, null, ex.Message); }
    }

    /// <summary>
    /// The reply is one JSON object per line, and ResponseHeadersRead lets lines be handled as they
    /// arrive. A non-success status or a malformed line throws. The returned string is the last raw
    /// line.
    /// </summary>
    public async Task<string> PullAsync(string endpoint, string model, IProgress<double>? progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.TrimEnd('/') + "/api/pull") { Content = JsonContent.Create(new { model, stream = true }) };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var reader=new StreamReader(stream);string? line; string last="";
        // The percentage is completed*100/total, so 250 of 1000 reports 25. Lines lacking either
        // field, or with a total of 0, report nothing. Every line with a status writes one log
        // message.
        while((line=await reader.ReadLineAsync(ct))!=null){last=line;using var doc=JsonDocument.Parse(line);var e=doc.RootElement;if(e.TryGetProperty("total",out var total)&&e.TryGetProperty("completed",out var completed)&&total.GetInt64()>0)progress?.Report(completed.GetInt64()*100.0/total.GetInt64());if(e.TryGetProperty("status",out var st))Note("Pull "+model+": "+st.GetString());}
        // 100 is reported once the stream ends, whatever the last line said.
        progress?.Report(100);return last;
    }
    /// <summary>
    /// The model name travels as a JSON body on a DELETE request. A non-success status throws
    /// before the log message is written.
    /// </summary>
    public async Task DeleteAsync(string endpoint, string model, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, endpoint.TrimEnd('/') + "/api/delete") { Content = JsonContent.Create(new { model }) };
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        Note("Deleted model " + model + ".");
    }
    public async Task CopyAsync(string endpoint, string source, string destination, CancellationToken ct = default)
    {
        using var response = await http.PostAsJsonAsync(endpoint.TrimEnd('/') + "/api/copy", new { source, destination }, ct);
        response.EnsureSuccessStatusCode();
        Note($"Copied {source} to {destination}.");
    }
    /// <summary>
    /// If no file is found, the bare name is run, so the operating system's own search applies.
    /// </summary>
    public async Task<(bool ok,string output)> RunOllamaAsync(string args,CancellationToken ct=default)=>await RunProcessAsync(FindExecutable("ollama.exe")??"ollama",args,ct);
   /// <summary>
   /// Searches the PATH entries in order and then a per-user Programs folder, returning the first
   /// file that exists or null. An empty PATH entry combines to the bare name, which is then
   /// checked against the current directory.
   /// </summary>
   public static string? FindExecutable(string name)=>(Environment.GetEnvironmentVariable("PATH")??"").Split(';').Select(x=>Path.Combine(x.Trim(),name)).Concat(new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","Ollama",name)}).FirstOrDefault(File.Exists);
    /// <summary>
    /// Both pipes are read concurrently before waiting, so a child that fills one pipe cannot
    /// stall. Success means exit code 0. The output is stdout followed by stderr. A start failure
    /// or cancellation returns false with the exception message; on cancellation the child and
    /// its own children are killed first.
    /// </summary>
    public static async Task<(bool ok,string output)> RunProcessAsync(string exe,string args,CancellationToken ct=default){try{using var p=new Process{StartInfo=new ProcessStartInfo(exe,args){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true}};p.Start();var so=p.StandardOutput.ReadToEndAsync(ct);var se=p.StandardError.ReadToEndAsync(ct);try{await p.WaitForExitAsync(ct);}catch{p.Kill(true);throw;}return(p.ExitCode==0,(await so)+(await se));}catch(Exception ex){return(false,ex.Message);}}
}

public sealed class SplashWindow : Window
{
    private readonly ProgressBar _bar;
    public SplashWindow()
    {
        // WPF requires WindowStyle.None when AllowsTransparency is set. Together with the
        // transparent background, this lets the rounded border define the visible shape.
        _bar=new ProgressBar{Height=7,Minimum=0,Maximum=100,Margin=new Thickness(34,22,34,0)};Width=720;Height=410;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;Topmost=true;
        var border=new Border{CornerRadius=new CornerRadius(22),BorderThickness=new Thickness(1),BorderBrush=new SolidColorBrush(Color.FromRgb(45,226,230)),Background=new LinearGradientBrush(Color.FromRgb(5,10,20),Color.FromRgb(16,29,50),45),Effect=new DropShadowEffect{Color=Color.FromRgb(45,226,230),BlurRadius=30,ShadowDepth=0,Opacity=.35}};var root=new Grid();border.Child=root;
        // Adds 24 dots. Random.Next excludes its upper bound, so sizes are 2 to 6, alpha is 55 to
        // 189, and margins keep the dots inside the 720 by 410 window. Each dot pulses its opacity
        // forever with its own period.
        for(int i=0;i<24;i++){var d=new System.Windows.Shapes.Ellipse{Width=Random.Shared.Next(2,7),Height=Random.Shared.Next(2,7),Fill=new SolidColorBrush(Color.FromArgb((byte)Random.Shared.Next(55,190),45,226,230)),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(Random.Shared.Next(20,690),Random.Shared.Next(20,340),0,0)};root.Children.Add(d);d.BeginAnimation(OpacityProperty,new DoubleAnimation(.15,1,TimeSpan.FromMilliseconds(Random.Shared.Next(600,1700)))
{AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});}
        var stack=new StackPanel{VerticalAlignment=VerticalAlignment.Center};stack.Children.Add(new TextBlock{Text="◆",FontSize=86,Foreground=new SolidColorBrush(Color.FromRgb(45,226,230)),HorizontalAlignment=HorizontalAlignment.Center,Effect=new DropShadowEffect{Color=Color.FromRgb(45,226,230),BlurRadius=26,ShadowDepth=0}});
        stack.Children.Add(new TextBlock{Text="LLMFORGE",FontSize=48,FontWeight=FontWeights.Bold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center});
        stack.Children.Add(new TextBlock{Text="U  L  T  I  M  A  T  E",FontSize=15,Foreground=new SolidColorBrush(Color.FromRgb(45,226,230)),HorizontalAlignment=HorizontalAlignment.Center});
        stack.Children.Add(new TextBlock{Text="FORGING LOCAL INTELLIGENCE…",FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(142,156,178)),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,25,0,0)});
        stack.Children.Add(_bar);root.Children.Add(stack);
        Content=border;
    }
    /// <summary>
    /// The bar fills over 1350 ms with an ease-out curve. The 1450 ms delay holds it at full for
    /// about 100 ms before the window closes itself, so callers only await this method.
    /// </summary>
    public async Task RunAsync(){Show();var a=new DoubleAnimation(0,100,TimeSpan.FromMilliseconds(1350)){EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseOut}};_bar.BeginAnimation(RangeBase.ValueProperty,a);await Task.Delay(1450);Close();}
}
