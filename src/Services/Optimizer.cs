/*
 * Tunes the client for latency in two independent ways: it raises the Windows timer resolution to
 * 1 ms through winmm, and it merges a fixed set of client flags into each ClientAppSettings.json
 * it can reach. ApplyFlags and RestoreDefaults walk the root settings file plus one file per
 * version folder from RobloxLocator. They add or remove only the keys in LowLatencyFlags and keep
 * all other keys. Each file is handled alone, so one failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VoidLauncher.Services;

internal static class Optimizer
{
    /// <summary>
    /// Values must be bool, int or string to keep their JSON type; MergeFlags writes anything else
    /// as its ToString text.
    /// </summary>
    private static readonly Dictionary<string, object> LowLatencyFlags = new()
    {
        ["DFIntConnectionMTUSize"] = 1400,
        ["DFIntTaskSchedulerTargetFps"] = 240,
        ["DFIntHttpCurlConnectionSendTimeoutMs"] = 2000,
        ["DFIntHttpCurlConnectionReceiveTimeoutMs"] = 2000,
        ["FFlagHandleAltEnterFullscreenManually"] = false
    };

    /// <summary>
    /// Makes ArmTimer and DisarmTimer idempotent, so a single timeEndPeriod(1) pairs with a single
    /// timeBeginPeriod(1) however often each is called.
    /// </summary>
    private static bool _timerArmed;

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);

    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);

    public static void ArmTimer()
    {
        if (_timerArmed)
            return;

        timeBeginPeriod(1);
        _timerArmed = true;
    }

    public static void DisarmTimer()
    {
        if (!_timerArmed)
            return;

        timeEndPeriod(1);
        _timerArmed = false;
    }

    public static string ApplyFlags()
    {
        var writes = 0;
        var targets = new List<string>
        {
            Path.Combine(RobloxLocator.ClientSettingsRoot, "ClientAppSettings.json")
        };

        foreach (var version in RobloxLocator.VersionFolders())
            targets.Add(Path.Combine(version, "ClientSettings", "ClientAppSettings.json"));

        // Paths are deduplicated case-insensitively, so no file is merged twice within one call.
        foreach (var path in targets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                MergeFlags(path);
                writes++;
            }
            catch
            {
                // Try the next folder.
            }
        }

        return writes <= 0
            ? "Could not write client settings. Try running GarnoNor as administrator once."
            : $"Low-latency flags written to {writes} client setting file(s).";
    }

    public static string RestoreDefaults()
    {
        var removedFiles = 0;

        // The same files ApplyFlags writes: the root file, even with no version folder, and each
        // version folder's.
        var rootPath = Path.Combine(RobloxLocator.ClientSettingsRoot, "ClientAppSettings.json");
        foreach (var path in RobloxLocator.VersionFolders()
                     .Select(version => Path.Combine(version, "ClientSettings", "ClientAppSettings.json"))
                     .Prepend(rootPath))
        {
            try
            {
                // Only existing files count, and each one counts even if it held none of the flags
                // or was not a JSON object; that count decides the returned message.
                if (!File.Exists(path))
                    continue;

                StripFlags(path);
                removedFiles++;
            }
            catch
            {
                // Ignore missing folders.
            }
        }

        return removedFiles <= 0
            ? "No Melnolor flags to remove."
            : "Removed Melnolor latency flags from client settings.";
    }

    private static void MergeFlags(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        JsonObject root;
        // A file holding invalid JSON makes Parse throw, so that file is left untouched; valid
        // JSON that is not an object is replaced by a fresh object.
        if (File.Exists(path))
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
        else
            root = new JsonObject();

        foreach (var flag in LowLatencyFlags)
        {
            root[flag.Key] = flag.Value switch
            {
                bool b => JsonValue.Create(b),
                int i => JsonValue.Create(i),
                string s => JsonValue.Create(s),
                _ => JsonValue.Create(flag.Value.ToString())
            };
        }

        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static void StripFlags(string path)
    {
        if (!File.Exists(path))
            return;

        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        if (root is null)
            return;

        foreach (var key in LowLatencyFlags.Keys)
            root.Remove(key);

        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
