/*
 * Defines the shared data shapes: ready-made model definition texts keyed by display name plus a
 * line checker for such texts, persisted settings, provider profiles, records for installed and
 * loaded models, a runtime status bundle, a telemetry sample and a generation outcome. Validate
 * only reads its input string and returns a verdict, so it can be called on any text, including
 * the preset texts, which all pass it. The remaining types carry no logic beyond size text on the
 * model records and a display name on profiles.
 */
using System.Text.Json.Serialization;

namespace LLMForgeUltimate;

public static class ModelfilePresets
{
    public static (bool Valid, List<string> Errors) Validate(string text)
    {
        var errors = new List<string>();
        // Removing every carriage return before splitting on newline makes Windows line endings
        // behave like Unix ones.
        var lines = text.Replace("\r","").Split('\n');
        // The check scans all lines, so FROM may appear anywhere, and the match ignores case; its
        // error is added before any line errors.
        if (!lines.Any(x => x.TrimStart().StartsWith("FROM ", StringComparison.OrdinalIgnoreCase))) errors.Add("A FROM instruction is required.");
        // Each keyword includes its trailing space, so a keyword alone on a line, such as a bare
        // SYSTEM, does not match; only the comment marker "#" needs nothing after it.
        var known = new[] { "FROM ", "PARAMETER ", "SYSTEM ", "TEMPLATE ", "MESSAGE ", "ADAPTER ", "LICENSE ", "#" };
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].TrimStart();
            // Only leading whitespace is trimmed, so blank or whitespace-only lines become empty
            // and are skipped. Reported numbers are 1-based (i + 1).
            if (line.Length > 0 && !known.Any(x => line.StartsWith(x, StringComparison.OrdinalIgnoreCase))) errors.Add($"Line {i + 1}: unknown instruction.");
        }
        return (errors.Count == 0, errors);
    }
    /// <summary>
    /// Each value begins with FROM {base}, and every line starts with FROM, PARAMETER or SYSTEM, so
    /// each preset passes Validate as written.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,string> All = new Dictionary<string,string>
    {
        ["General Assistant"] = "FROM {base}\nPARAMETER temperature 0.7\nPARAMETER num_ctx 8192\nSYSTEM You are an accurate, practical assistant. Say when information is uncertain.",
        ["Coding"] = "FROM {base}\nPARAMETER temperature 0.2\nPARAMETER num_ctx 16384\nPARAMETER repeat_penalty 1.1\nSYSTEM You are a senior software engineer. Produce correct, maintainable solutions and verify assumptions.",
        ["Creative Writing"] = "FROM {base}\nPARAMETER temperature 0.95\nPARAMETER top_p 0.95\nSYSTEM You are an imaginative writing partner with a strong ear for voice and structure.",
        ["WordPress"] = "FROM {base}\nPARAMETER temperature 0.55\nPARAMETER num_ctx 16384\nSYSTEM Create accurate original WordPress content using clean semantic HTML. Never invent citations.",
        ["Customer Support"] = "FROM {base}\nPARAMETER temperature 0.3\nSYSTEM Be calm, concise, empathetic and solution-focused. Escalate when evidence is insufficient.",
        ["RAG + Citations"] = "FROM {base}\nPARAMETER temperature 0.1\nPARAMETER num_ctx 16384\nSYSTEM Answer only from supplied context. Cite the source names for every factual claim. Say when the context is insufficient.",
        ["JSON Only"] = "FROM {base}\nPARAMETER temperature 0\nSYSTEM Return only valid JSON matching the requested schema. No markdown fences or commentary.",
        ["Roleplay"] = "FROM {base}\nPARAMETER temperature 0.85\nPARAMETER top_p 0.95\nSYSTEM Stay consistently in the user-defined character while respecting safety boundaries.",
        ["Low VRAM"] = "FROM {base}\nPARAMETER num_ctx 2048\nPARAMETER num_batch 128\nPARAMETER temperature 0.6\nSYSTEM Be useful and concise.",
        ["Deterministic"] = "FROM {base}\nPARAMETER temperature 0\nPARAMETER seed 42\nPARAMETER top_k 1\nSYSTEM Produce stable, concise, evidence-aware answers.",
        ["Long Context"] = "FROM {base}\nPARAMETER num_ctx 32768\nPARAMETER temperature 0.3\nSYSTEM Track long documents carefully. Separate evidence, inference and uncertainty.",
        ["Tool Calling"] = "FROM {base}\nPARAMETER temperature 0.1\nSYSTEM Use available tools precisely. Never claim a tool ran unless its result is present."
    };
}
/// <summary>
/// No property has an initializer, so an instance built with new has null strings and a null
/// Providers list until they are assigned or filled by deserialization.
/// </summary>
public sealed class ForgeSettings
{
    public string OllamaEndpoint { get; set; }
    public string CompatibleEndpoint { get; set; }
    public string Provider { get; set; }
    public string Model { get; set; }
    public bool StartWithWindows { get; set; }
    public bool AlwaysAdmin { get; set; }
    public bool CloseToTray { get; set; }
    public bool OsdEnabled { get; set; }
    public bool PetEnabled { get; set; }
    public string PetCharacter { get; set; }
    public int ContextLength { get; set; }
    public int Parallelism { get; set; }
    public string KnowledgeFolder { get; set; }
    public string OutputFolder { get; set; }
    public int DailyJobLimit { get; set; }
    public bool StopOnError { get; set; }
    public List<ProviderProfile> Providers { get; set; }
}
public sealed class ProviderProfile
{
    public string Name { get; set; } = "Provider";
    public string Kind { get; set; } = "OpenAI-compatible";
    public string Endpoint { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// System.Text.Json skips this property, so a serialized profile carries no key and a
    /// deserialized one keeps the empty default.
    /// </summary>
    [JsonIgnore] public string ApiKey { get; set; } = "";
    /// <summary>
    /// Any code that formats a profile as text, such as a list display, shows its Name.
    /// </summary>
    public override string ToString() => Name;
}
public sealed record OllamaModel(string Name, long Size, string Digest, DateTime? Modified, string Family, string Quantization)
{
    public string SizeText => Format.Bytes(Size);
}
public sealed record RunningModel(string Name, long Size, long Vram, DateTime? Expires)
{
    public string SizeText => Format.Bytes(Size); public string VramText => Format.Bytes(Vram);
}
public sealed record RuntimeSnapshot(bool Online, string Version, List<OllamaModel> Models, List<RunningModel> Running, string Error);
/// <summary>
/// The nullable metrics stay null until set, whereas the non-nullable ones start at zero.
/// </summary>
public sealed class TelemetrySnapshot
{
    public double? CpuPercent { get; set; }
    public double RamPercent { get; set; }
    public double RamUsedGb { get; set; }
    public double RamTotalGb { get; set; }
    public double? GpuPercent { get; set; }
    public double? VramPercent { get; set; }
    public double? VramUsedGb { get; set; }
    public double? VramTotalGb { get; set; }
    public double? GpuTemp { get; set; }
    public int LoadedModels { get; set; }
    public int ActiveRunners { get; set; }
    public int QueueDepth { get; set; }
    public double? TokensPerSecond { get; set; }
    public double? FirstTokenMs { get; set; }
    public double? TotalLatencyMs { get; set; }
    public long PromptTokens { get; set; }
    public long GeneratedTokens { get; set; }
    public long Requests { get; set; }
    public long Errors { get; set; }
    /// <summary>
    /// SuccessRate starts at 100 rather than 0, so a new sample with no requests reads as fully
    /// successful.
    /// </summary>
    public double SuccessRate { get; set; } = 100;
    public double StorageGb { get; set; }
}
public sealed record GenerationResult(bool Success,string Text,long PromptTokens,long OutputTokens,double TotalMs,double? TokensPerSecond,string Error);
