/*
 * Finds the client's install, log and settings locations, and queries or starts the client
 * process. Installs are searched under both the Program Files and the local application data
 * Versions folders. The client process is recognised by its executable name, RobloxPlayerBeta.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace VoidLauncher.Services;

internal static class RobloxLocator
{
    public static string? FindPlayer()
    {
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Roblox", "Versions"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Versions")
        };

        string? best = null;
        var bestTime = DateTime.MinValue;

        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
                continue;

            foreach (var version in Directory.GetDirectories(root))
            {
                var exe = Path.Combine(version, "RobloxPlayerBeta.exe");
                if (!File.Exists(exe))
                    continue;

                // The version folder with the newest write time wins. On a tie the first one found
                // stays, and with no executable anywhere the result is null.
                var modified = Directory.GetLastWriteTimeUtc(version);
                if (modified > bestTime)
                {
                    bestTime = modified;
                    best = exe;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Folders are listed lazily, only while the caller iterates, and every subfolder is returned
    /// whether or not it holds the executable.
    /// </summary>
    public static IEnumerable<string> VersionFolders()
    {
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Roblox", "Versions"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "Versions")
        };

        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
                continue;

            foreach (var version in Directory.GetDirectories(root))
                yield return version;
        }
    }

    public static string LogsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Roblox",
        "logs");

    public static string ClientSettingsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Roblox",
        "ClientSettings");

    public static bool IsPlayerRunning() =>
        Process.GetProcessesByName("RobloxPlayerBeta").Length > 0;

    public static Process? LaunchPlayer()
    {
        // With no installed player this returns null without starting anything; otherwise shell
        // execution starts the executable from its own folder.
        var exe = FindPlayer();
        if (exe is null)
            return null;

        return Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = true
        });
    }

    public static void BoostPriority()
    {
        foreach (var process in Process.GetProcessesByName("RobloxPlayerBeta"))
        {
            // Each Process object is disposed after use; a process that refuses the High priority
            // change, for example for lack of rights, is skipped.
            using var _ = process;
            try
            {
                process.PriorityClass = ProcessPriorityClass.High;
            }
            catch
            {
                // Needs permission or already elevated process.
            }
        }
    }
}
