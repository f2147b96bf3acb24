using System.Runtime.CompilerServices;

namespace LLMForgeUltimate.Tests;

static class TempData
{
    /// <summary>
    /// Points the per-user data folder at a temporary one before SettingsStore first reads it, so
    /// settings.json and knowledge.json never touch the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("aird-tests-").FullName);
}
