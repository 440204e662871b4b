/*
 * Runs LaunchPlayer end to end. With no install it returns null; with two version folders it
 * starts the one with the newest write time. A LogWatcher then follows the session that player
 * logs until its disconnect. ROBLOX_STUB_SECONDS is set only around the launch.
 */
using VoidLauncher.Services;
using Xunit;

namespace VoidLauncher.Tests;

public class PlayTests
{
    [Fact]
    public void LaunchPlayer_starts_the_newest_install_and_LogWatcher_follows_its_session()
    {
        using var home = new TempHome("XDG_DATA_HOME");
        Assert.Null(RobloxLocator.LaunchPlayer());

        var versions = Path.Combine(home.Root, "Roblox", "Versions");
        string Install(string name, DateTime written)
        {
            var folder = Directory.CreateDirectory(Path.Combine(versions, name)).FullName;
            // Each install is a copy of the same executable; only the folder write times differ,
            // which is what picks version-b.
            File.Copy(Path.Combine(Stub.StubsFolder, "RobloxPlayerBeta.exe"), Path.Combine(folder, "RobloxPlayerBeta.exe"));
            Directory.SetLastWriteTimeUtc(folder, written);
            return folder;
        }
        var newest = Install("version-b", DateTime.UtcNow);
        Install("version-a", DateTime.UtcNow.AddDays(-1));

        using var watcher = new LogWatcher();
        Environment.SetEnvironmentVariable("ROBLOX_STUB_SECONDS", "2");
        using var player = RobloxLocator.LaunchPlayer()!;
        // Cleared right after the start, because the started process already holds its own copy of
        // the environment.
        Environment.SetEnvironmentVariable("ROBLOX_STUB_SECONDS", null);
        try
        {
            Assert.Equal(newest, Path.GetDirectoryName(player.StartInfo.FileName));
            // Pumped in a loop, because the watcher reads new lines only when pumped.
            Stub.WaitFor(() => { watcher.Pump(); return watcher.Session.Region is not null; });
            var session = watcher.Session;
            Assert.True(session.InGame);
            Assert.Equal((1818, 13058, 1), (session.PlaceId, session.UniverseId, session.UserId));
            Assert.Equal("London", session.Region);
            Assert.Equal($"https://getrift.org/joiner/?placeId=1818&gameInstanceId={session.GameInstanceId}",
                session.JoinServerUrl);

            // The disconnect line comes a second before the player exits; the session ends after that
            // (the exited player may take a moment to be reaped, far less than that second).
            Stub.WaitFor(() => { watcher.Pump(); return !session.InGame; });
            Assert.True(player.WaitForExit(500));
        }
        finally
        {
            // Killed in finally so that a failed assertion leaves no player running.
            player.Kill();
        }
    }
}
