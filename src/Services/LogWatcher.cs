/*
 * Follows the newest client log file and turns its lines into a shared SessionState, raising
 * Changed after any batch that altered it. A FileSystemWatcher on the logs folder calls Pump on
 * creates and writes, and Pump can also be called directly. Pump finds the newest matching log,
 * reads from the saved offset to the end under a lock, and feeds each line to ApplyLine. ApplyLine
 * tries the join, job id, server address and disconnect patterns in that order, and holds
 * disconnects back while the client process still runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace VoidLauncher.Services;

internal sealed class SessionState
{
    public bool InGame { get; set; }
    public long PlaceId { get; set; }
    public long UniverseId { get; set; }
    public long UserId { get; set; }
    public string? ServerIp { get; set; }
    public string? Region { get; set; }
    public string? GameName { get; set; }
    public string? Username { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? HeadshotUrl { get; set; }
    public string? GameInstanceId { get; set; }
    public DateTime? StartedAt { get; set; }

    /// <summary>
    /// Null unless the place id is positive and an instance id is known; for example, place 123
    /// with an instance id yields a URL carrying both as query values.
    /// </summary>
    public string? JoinServerUrl => PlaceId <= 0 || string.IsNullOrWhiteSpace(GameInstanceId)
        ? null
        : $"https://getrift.org/joiner/?placeId={PlaceId}&gameInstanceId={GameInstanceId}";
}

internal sealed class LogWatcher : IDisposable
{
    /// <summary>
    /// Matches only when the place, universe and user ids appear in that order on one line.
    /// </summary>
    private static readonly Regex JoinRegex = new(
        @"placeid:(?<place>\d+).*universeid:(?<universe>\d+).*userid:(?<user>\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex UdmuxRegex = new(
        @"UDMUX Address\s*=\s*(?<ip>\d+\.\d+\.\d+\.\d+)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex DisconnectRegex = new(
        @"NetworkClient:Remove|Client:Disconnect",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// All three alternatives capture a GUID-shaped 8-4-4-4-12 hex id into the same group name,
    /// job.
    /// </summary>
    private static readonly Regex JobRegex = new(
        @"Joining game ['""](?<job>[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})['""]|game(?:instance)?id[=:""'\s]+(?<job>[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})|job[_-]?id[=:""'\s]+(?<job>[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly FileSystemWatcher _watcher;
    private readonly object _gate = new();
    private string? _currentFile;
    /// <summary>
    /// Byte position in _currentFile where the next read starts; it is reset to zero when the file
    /// changes or shrinks.
    /// </summary>
    private long _offset;
    /// <summary>
    /// A disconnect line seen while the client process was still running, kept until a Pump finds
    /// the process gone.
    /// </summary>
    private string? _pendingDisconnect;

    public event Action<SessionState>? Changed;

    public SessionState Session { get; } = new();

    public LogWatcher()
    {
        // Creating the folder first lets the watcher start before the client has ever written a
        // log, since FileSystemWatcher rejects a path that does not exist.
        Directory.CreateDirectory(RobloxLocator.LogsFolder);

        _watcher = new FileSystemWatcher(RobloxLocator.LogsFolder, "*Player*_last.log")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        _watcher.Changed += (_, _) => Pump();
        _watcher.Created += (_, _) => Pump();
    }

    public void Pump()
    {
        try
        {
            // Picks the most recently written matching log and skips crash-handler logs; when
            // there is none, Pump does nothing.
            var info = new DirectoryInfo(RobloxLocator.LogsFolder)
                .GetFiles("*Player*_last.log")
                .Where(f => !f.Name.Contains("CrashHandler", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();

            if (info is null)
                return;

            lock (_gate)
            {
                if (_currentFile != info.FullName)
                {
                    _currentFile = info.FullName;
                    _offset = 0;
                }

                using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A file shorter than the saved offset has been rewritten, so reading restarts at
                // its beginning.
                if (stream.Length < _offset)
                    _offset = 0;

                stream.Seek(_offset, SeekOrigin.Begin);
                using var reader = new StreamReader(stream);

                string? line;
                bool changed = false;
                while ((line = reader.ReadLine()) is not null)
                    changed |= ApplyLine(line);

                // A disconnect read while the client was still running is tried again on each Pump.
                if (_pendingDisconnect is not null)
                    changed |= ApplyLine(_pendingDisconnect);

                // The offset is saved only after every line has gone through ApplyLine; an
                // exception skips this step, so the same lines are read again on the next Pump.
                _offset = stream.Position;
                if (changed)
                    Changed?.Invoke(Session);
            }
        }
        catch
        {
            // Roblox may rotate the log file; retry next tick.
        }
    }

    private bool ApplyLine(string line)
    {
        var join = JoinRegex.Match(line);
        if (join.Success)
        {
            // Joining a different place clears the old instance id and restarts the timer.
            // Rejoining the same place keeps StartedAt, and the ??= below fills it only when a
            // disconnect has cleared it.
            var place = long.Parse(join.Groups["place"].Value);
            if (Session.PlaceId != place)
            {
                Session.GameInstanceId = null;
                Session.StartedAt = DateTime.UtcNow;
            }

            Session.InGame = true;
            Session.PlaceId = place;
            Session.UniverseId = long.Parse(join.Groups["universe"].Value);
            Session.UserId = long.Parse(join.Groups["user"].Value);
            Session.StartedAt ??= DateTime.UtcNow;
            _ = TryApplyJob(line);
            return true;
        }

        if (TryApplyJob(line))
        {
            Session.InGame = true;
            return true;
        }

        var udmux = UdmuxRegex.Match(line);
        if (udmux.Success)
        {
            Session.ServerIp = udmux.Groups["ip"].Value;
            Session.Region = RobloxRegions.NameFromIp(Session.ServerIp);
            Session.InGame = true;
            return true;
        }

        // A disconnect line alone is not enough; the session ends only once the client process has
        // exited, so until then the line is kept for Pump to try again. PlaceId, UserId, Username
        // and HeadshotUrl are kept.
        if (DisconnectRegex.IsMatch(line) && Session.InGame)
        {
            _pendingDisconnect = RobloxLocator.IsPlayerRunning() ? line : null;
            if (_pendingDisconnect is not null)
                return false;

            Session.InGame = false;
            Session.GameName = null;
            Session.ServerIp = null;
            Session.Region = null;
            Session.StartedAt = null;
            Session.ThumbnailUrl = null;
            Session.GameInstanceId = null;
            return true;
        }

        return false;
    }

    private bool TryApplyJob(string line)
    {
        var match = JobRegex.Match(line);
        if (!match.Success)
            return false;

        Session.GameInstanceId = match.Groups["job"].Value;
        return true;
    }

    public void Dispose() => _watcher.Dispose();
}
