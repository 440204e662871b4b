/*
 * Checks that AppConfig.Load falls back to defaults when its file is missing or cannot be parsed,
 * and that a file in the legacy folder is read until Save writes the current one. Each case sets
 * XDG_CONFIG_HOME through a fresh TempHome, so the paths resolve inside a temporary folder.
 */
using Xunit;

namespace VoidLauncher.Tests;

public class AppConfigTests
{
    [Fact]
    public void Load_gives_defaults_when_the_file_is_missing_or_broken()
    {
        using var home = new TempHome("XDG_CONFIG_HOME");
        Assert.Equal("violet", AppConfig.Load().Accent);

        Directory.CreateDirectory(AppConfig.DirectoryPath);
        // Cut-off JSON: Load has to absorb the parse failure and still give the defaults.
        File.WriteAllText(AppConfig.FilePath, "{ \"Accent\": ");
        var config = AppConfig.Load();
        Assert.True(config.DiscordRpcEnabled && config.ShowGlow);
        Assert.Equal("violet", config.Accent);
    }

    [Fact]
    public void Legacy_file_is_read_until_Save_writes_the_new_one()
    {
        using var home = new TempHome("XDG_CONFIG_HOME");
        var legacy = Path.Combine(home.Root, "VoidLauncher");
        Directory.CreateDirectory(legacy);
        // The lowercase "accent" key must still be matched, and HighPriority is absent, so it
        // keeps its default of true.
        File.WriteAllText(Path.Combine(legacy, "config.json"), "{ \"accent\": \"pink\", \"ShowGlow\": false }");

        var config = AppConfig.Load();
        Assert.Equal("pink", config.Accent);
        Assert.False(config.ShowGlow);
        Assert.True(config.HighPriority);

        config.HighPriority = false;
        config.Accent = "blue";
        config.Save();

        var saved = AppConfig.Load();
        Assert.Equal("blue", saved.Accent);
        Assert.False(saved.HighPriority);
    }
}
