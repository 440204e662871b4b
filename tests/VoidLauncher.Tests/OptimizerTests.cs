/*
 * Checks Optimizer against client settings files under a temporary XDG_DATA_HOME. ApplyFlags
 * writes its fixed flags into the root ClientAppSettings.json and into each version's copy, and
 * RestoreDefaults takes out only those flags; Flags lists the names both are expected to handle.
 */
using System.Text.Json.Nodes;
using VoidLauncher.Services;
using Xunit;

namespace VoidLauncher.Tests;

public class OptimizerTests
{
    private static readonly string[] Flags =
    [
        "DFIntConnectionMTUSize", "DFIntTaskSchedulerTargetFps", "DFIntHttpCurlConnectionSendTimeoutMs",
        "DFIntHttpCurlConnectionReceiveTimeoutMs", "FFlagHandleAltEnterFullscreenManually",
    ];

    private static JsonObject Read(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

    [Fact]
    public void ApplyFlags_writes_every_settings_file_and_RestoreDefaults_removes_only_the_flags()
    {
        using var home = new TempHome("XDG_DATA_HOME");
        var root = Path.Combine(RobloxLocator.ClientSettingsRoot, "ClientAppSettings.json");
        // A version folder with its own settings file, holding one unrelated key and one flag at a
        // different value.
        var version = Path.Combine(home.Root, "Roblox", "Versions", "version-a", "ClientSettings", "ClientAppSettings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(version)!);
        File.WriteAllText(version, """{ "FIntOther": 7, "DFIntTaskSchedulerTargetFps": 60 }""");

        // Two files: the root file, created because it was absent, plus the one version file.
        Assert.Equal("Low-latency flags written to 2 client setting file(s).", Optimizer.ApplyFlags());
        foreach (var path in new[] { root, version })
            Assert.All(Flags, flag => Assert.True(Read(path).ContainsKey(flag)));
        // The existing flag is overwritten (60 becomes 240), while FIntOther keeps 7.
        Assert.Equal(240, (int)Read(version)["DFIntTaskSchedulerTargetFps"]!);
        Assert.Equal(7, (int)Read(version)["FIntOther"]!);

        Assert.Equal("Removed Melnolor latency flags from client settings.", Optimizer.RestoreDefaults());
        // The root file held only flags, so it is left as an empty object, not deleted.
        Assert.Empty(Read(root));
        Assert.Equal(["FIntOther"], Read(version).Select(p => p.Key));
    }

    [Fact]
    public void RestoreDefaults_covers_the_root_file_alone_and_leaves_other_JSON()
    {
        using var home = new TempHome("XDG_DATA_HOME");
        // With no files yet, RestoreDefaults reports that nothing was removed instead of failing.
        Assert.Equal("No Melnolor flags to remove.", Optimizer.RestoreDefaults());

        Optimizer.ApplyFlags();
        Optimizer.RestoreDefaults();
        var root = Path.Combine(RobloxLocator.ClientSettingsRoot, "ClientAppSettings.json");
        Assert.Empty(Read(root));

        // A root file that is JSON but not an object is left exactly as it was.
        File.WriteAllText(root, "[1, 2]");
        Optimizer.RestoreDefaults();
        Assert.Equal("[1, 2]", File.ReadAllText(root));
    }
}
