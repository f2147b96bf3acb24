/*
 * Saves settings through SettingsStore into the temporary data folder and reads them back. It
 * checks that API keys are never written and that a damaged file loads as defaults instead of
 * failing.
 */
namespace LLMForgeUltimate.Tests;

public class SettingsTests
{
    static string FilePath => Path.Combine(SettingsStore.DataDirectory, "settings.json");

    [Fact]
    public void SaveThenLoadGivesSettingsBackWithoutApiKeys()
    {
        SettingsStore.Save(new ForgeSettings
        {
            OllamaEndpoint = "http://127.0.0.1:5000", PetCharacter = "Nova", StartWithWindows = true, ContextLength = 8192,
            Providers = [new ProviderProfile { Name = "Cloud", Endpoint = "https://example.test/v1", Model = "m1", ApiKey = "secret-key" }]
        });
        Assert.StartsWith(Path.GetTempPath(), FilePath);
        Assert.DoesNotContain("secret-key", File.ReadAllText(FilePath));

        var loaded = SettingsStore.Load();
        Assert.Equal("http://127.0.0.1:5000", loaded.OllamaEndpoint);
        Assert.Equal("Nova", loaded.PetCharacter);
        Assert.True(loaded.StartWithWindows);
        Assert.Equal(8192, loaded.ContextLength);
        var provider = Assert.Single(loaded.Providers);
        // The key is left out of the file, so it loads back as an empty string.
        Assert.Equal(("Cloud", "https://example.test/v1", "m1", ""), (provider.Name, provider.Endpoint, provider.Model, provider.ApiKey));

        // Truncated JSON must not throw. Load returns settings whose endpoint and providers are
        // null.
        File.WriteAllText(FilePath, "{ \"OllamaEndpoint\": ");
        var damaged = SettingsStore.Load();
        Assert.Null(damaged.OllamaEndpoint);
        Assert.Null(damaged.Providers);
    }
}
