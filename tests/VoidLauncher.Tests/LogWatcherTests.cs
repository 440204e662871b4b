/*
 * Appends Roblox-style log lines to files in RobloxLocator.LogsFolder under a temporary
 * XDG_DATA_HOME, and pumps a LogWatcher after each batch to inspect the session it builds. The
 * cases cover which lines start and end a session and when Changed fires, how a new place id
 * resets the match, and how the watcher handles a shrunk file and picks the newest player log. The
 * session object is read after each pump, so the tests see it updated in place.
 */
using VoidLauncher.Services;
using Xunit;

namespace VoidLauncher.Tests;

public class LogWatcherTests
{
    private const string Job = "0f8fad5b-d9cb-469f-a165-70867728950e";

    private static string Log(string name, params string[] lines)
    {
        // Appending grows the same file across calls, the way a running player grows its log; the
        // path is returned for later rewrites.
        var path = Path.Combine(RobloxLocator.LogsFolder, name);
        File.AppendAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Builds the join line that carries the place id; universe 9 and user 7 are the same in every
    /// case.
    /// </summary>
    private static string Join(long place) => $"Report game_join_loadtime: placeid:{place}, universeid:9, userid:7";

    [Fact]
    public void Job_and_UDMUX_lines_alone_start_a_session_and_Changed_fires_only_on_change()
    {
        using var home = new TempHome("XDG_DATA_HOME");
        using var watcher = new LogWatcher();
        var changes = 0;
        watcher.Changed += _ => Interlocked.Increment(ref changes);

        // No join line: an instance id alone marks the session as in a game, while JoinServerUrl
        // stays null without a place id.
        Log("a_Player_1_last.log", "noise", $"gameInstanceId: {Job}");
        watcher.Pump();
        Assert.True(watcher.Session.InGame);
        Assert.Equal(Job, watcher.Session.GameInstanceId);
        Assert.Null(watcher.Session.JoinServerUrl);
        var seen = changes;
        Assert.True(seen > 0);

        // The third octet 250 has no region entry, so this gives "Unknown region" rather than
        // null, and it still counts as a change.
        Log("a_Player_1_last.log", "UDMUX Address = 10.0.250.4, Port = 1");
        watcher.Pump();
        Assert.Equal("Unknown region", watcher.Session.Region);
        Assert.True(changes > seen);

        seen = changes;
        // An unmatched line, and a pump with no new lines, must raise nothing.
        Log("a_Player_1_last.log", "nothing to see");
        watcher.Pump();
        watcher.Pump();
        Assert.Equal(seen, changes);
    }

    [Fact]
    public void A_new_place_restarts_the_match_and_a_disconnect_ends_it()
    {
        using var home = new TempHome("XDG_DATA_HOME");
        using var watcher = new LogWatcher();
        var session = watcher.Session;

        Log("a_Player_1_last.log", Join(5), $"Joining game '{Job}' place 5", "UDMUX Address = 128.116.5.9, Port = 1");
        watcher.Pump();
        var started = session.StartedAt;
        Assert.Equal((5L, Job, "Frankfurt"), (session.PlaceId, session.GameInstanceId, session.Region));

        // Joining the same place again keeps the instance id and the start time.
        Log("a_Player_1_last.log", Join(5));
        watcher.Pump();
        Assert.Equal((Job, started), (session.GameInstanceId, session.StartedAt));

        // The sleep makes the next start time strictly later than the first.
        Thread.Sleep(20);
        Log("a_Player_1_last.log", Join(6));
        watcher.Pump();
        Assert.Null(session.GameInstanceId);
        Assert.True(session.StartedAt > started);

        // The disconnect ends the session: region and start time clear, but the place id stays at
        // 6.
        Log("a_Player_1_last.log", "[FLog::Network] Client:Disconnect");
        watcher.Pump();
        Assert.False(session.InGame);
        Assert.Null(session.Region);
        Assert.Null(session.StartedAt);
        Assert.Equal(6, session.PlaceId);
    }

    [Fact]
    public void Truncated_files_are_reread_and_the_newest_log_becomes_current()
    {
        using var home = new TempHome("XDG_DATA_HOME");
        using var watcher = new LogWatcher();

        // The padding makes the rewritten file shorter than the read position, so the watcher has
        // to notice the truncation and read it again from the start.
        var first = Log("a_Player_1_last.log", Join(5), "padding so the file shrinks when it is rewritten");
        watcher.Pump();
        File.WriteAllLines(first, [Join(6)]);
        watcher.Pump();
        Assert.Equal(6, watcher.Session.PlaceId);

        var second = Log("b_Player_2_last.log", Join(8));
        // The crash-handler log is written even later but is not chosen; the newest player log
        // becomes current.
        File.SetLastWriteTimeUtc(second, DateTime.UtcNow.AddMinutes(1));
        var crash = Log("b_Player_2_CrashHandler_last.log", Join(9));
        File.SetLastWriteTimeUtc(crash, DateTime.UtcNow.AddMinutes(2));
        watcher.Pump();
        Assert.Equal(8, watcher.Session.PlaceId);
    }
}
