/*
 * Builds the launcher window from the saved AppConfig and keeps it in step with the services.
 * Every checkbox click writes all settings back and reapplies the look, session tracking and
 * Discord presence, while a five-second timer pumps the log watcher, boosts priority and refreshes
 * presence. Session changes from LogWatcher come back onto the window's thread, get Roblox API
 * lookups, and are then shown and sent to Discord. Region probes run in the background, and the
 * best answering region feeds both the window and the presence.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VoidLauncher.Services;

namespace VoidLauncher;

// The launcher's one window: joins the settings to the services and shows what they report.
public partial class MainWindow : Window
{
    // Accent names the settings accept; an unknown name keeps violet.
    private static readonly Dictionary<string, Color> Accents = new()
    {
        ["violet"] = Color.FromRgb(0x8B, 0x5C, 0xF6),
        ["blue"] = Color.FromRgb(0x3B, 0x82, 0xF6),
        ["pink"] = Color.FromRgb(0xEC, 0x48, 0x99),
        ["green"] = Color.FromRgb(0x10, 0xB9, 0x81),
        ["orange"] = Color.FromRgb(0xF9, 0x73, 0x16),
    };

    /// <summary>
    /// Loaded once; each handler that changes it saves it straight away.
    /// </summary>
    private readonly AppConfig _config = AppConfig.Load();
    private readonly DiscordRpcService _discord = new();
    private readonly DispatcherTimerSafe _timer;
    /// <summary>
    /// Null while session tracking is off; every reader uses ?. so that a null watcher reads as no
    /// session.
    /// </summary>
    private LogWatcher? _watcher;
    /// <summary>
    /// Source for the probe in flight, replaced on each probe so an older probe can tell it was
    /// superseded.
    /// </summary>
    private CancellationTokenSource? _probe;
    /// <summary>
    /// Fastest answering region from the last finished probe, or null before one finishes or when
    /// none answered; every presence update gets it.
    /// </summary>
    private PingResult? _best;

    public MainWindow()
    {
        InitializeComponent();
        WindowEffects.ApplyGlass(this);

        OptimizeBox.IsChecked = _config.OptimizeEnabled;
        PriorityBox.IsChecked = _config.HighPriority;
        TrackingBox.IsChecked = _config.SessionTrackingEnabled;
        ServerBox.IsChecked = _config.ServerDetailsEnabled;
        DiscordBox.IsChecked = _config.DiscordRpcEnabled;
        GlowBox.IsChecked = _config.ShowGlow;
        AccentBox.ItemsSource = Accents.Keys;
        // A saved accent that is not a key leaves nothing selected, while ApplyLook still falls
        // back to violet.
        AccentBox.SelectedItem = _config.Accent;
        // Subscribed after the first selection, so opening the window saves nothing.
        AccentBox.SelectionChanged += Accent_Changed;

        // Tracking is set up before Discord so that the first presence update already sees the
        // watcher's session.
        ApplyLook();
        ApplyTracking();
        ApplyDiscord();
        // Not awaited, because a constructor cannot await; the results arrive later through the
        // probe's own continuation.
        _ = ProbeRegionsAsync();

        // Created last, so the first Tick finds the watcher and Discord already configured.
        _timer = new DispatcherTimerSafe(TimeSpan.FromSeconds(5), Tick);
        _timer.Start();
    }

    private void Tick()
    {
        // Pump reads any new log lines; a change raises Changed, which is routed back to this
        // thread through the dispatcher.
        _watcher?.Pump();
        // BoostPriority touches only running players, so it does nothing while none runs.
        if (_config.HighPriority)
            RobloxLocator.BoostPriority();
        // Refreshed on every tick so presence follows the window's focus (IsActive) even when the
        // session is unchanged.
        UpdatePresence();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // The flags are written before the launch, so they are on disk before the player starts;
        // they stay written even if no install is found.
        if (_config.OptimizeEnabled)
            ApplyFlags();

        // Null means no install was found. The returned process is not kept, so the window learns
        // about the game only through the log watcher.
        if (RobloxLocator.LaunchPlayer() is null)
        {
            LaunchText.Text = "No Roblox install found.";
            return;
        }

        LaunchText.Text = "Roblox is starting…";
        // Boosted here as well as on each tick; if the player is not running yet, a later tick
        // catches it.
        if (_config.HighPriority)
            RobloxLocator.BoostPriority();
    }

    /// <summary>
    /// Paired with RestoreDefaults plus DisarmTimer, which undo it when optimizing is switched off.
    /// </summary>
    private void ApplyFlags()
    {
        FlagsText.Text = Optimizer.ApplyFlags();
        Optimizer.ArmTimer();
    }

    private void Setting_Click(object sender, RoutedEventArgs e)
    {
        // Shared by every checkbox: it reads all of them, not just the sender, so one click saves
        // the full state.
        _config.OptimizeEnabled = OptimizeBox.IsChecked == true;
        _config.HighPriority = PriorityBox.IsChecked == true;
        _config.SessionTrackingEnabled = TrackingBox.IsChecked == true;
        _config.ServerDetailsEnabled = ServerBox.IsChecked == true;
        _config.DiscordRpcEnabled = DiscordBox.IsChecked == true;
        _config.ShowGlow = GlowBox.IsChecked == true;
        _config.Save();

        // Only the optimize box touches flag files: checked writes them and unchecked removes
        // them.
        if (sender == OptimizeBox && _config.OptimizeEnabled)
            ApplyFlags();
        else if (sender == OptimizeBox)
        {
            FlagsText.Text = Optimizer.RestoreDefaults();
            Optimizer.DisarmTimer();
        }

        // ApplyTracking creates or disposes the watcher only when the setting and the watcher's
        // state disagree.
        ApplyLook();
        ApplyTracking();
        ApplyDiscord();
    }

    private void Accent_Changed(object sender, SelectionChangedEventArgs e)
    {
        _config.Accent = (string)AccentBox.SelectedItem;
        _config.Save();
        ApplyLook();
    }

    private void ApplyLook()
    {
        Glow.Visibility = _config.ShowGlow ? Visibility.Visible : Visibility.Collapsed;
        ServerPanel.Visibility = _config.ServerDetailsEnabled ? Visibility.Visible : Visibility.Collapsed;
        // Example: "pink" gives 0xEC4899, while a name that is not a key, such as "teal", gives
        // violet.
        Resources["AccentBrush"] = new SolidColorBrush(Accents.GetValueOrDefault(_config.Accent, Accents["violet"]));
    }

    private void ApplyTracking()
    {
        if (_config.SessionTrackingEnabled && _watcher is null)
        {
            _watcher = new LogWatcher();
            // Changed comes on a thread-pool thread; the lookups and the controls belong to this one.
            _watcher.Changed += session => Dispatcher.InvokeAsync(() => OnSessionChangedAsync(session));
            // Reads the existing logs at once, so a running session shows without waiting for the
            // first tick.
            _watcher.Pump();
        }
        else if (!_config.SessionTrackingEnabled && _watcher is not null)
        {
            // After disposal ShowSession sees a null session and shows the empty texts.
            _watcher.Dispose();
            _watcher = null;
        }
        ShowSession();
    }

    private async Task OnSessionChangedAsync(SessionState session)
    {
        // Shows the fields read from the log right away, then shows them again once the web
        // lookups have filled names and images into this same session object.
        ShowSession();
        if (session.InGame)
        {
            // The game lookup runs only in a game; the user lookups run on every change.
            var game = await RobloxApi.GetGameAsync(session.UniverseId, CancellationToken.None);
            session.GameName = game.Name;
            session.ThumbnailUrl = game.ThumbnailUrl;
        }
        session.Username = await RobloxApi.GetUsernameAsync(session.UserId, CancellationToken.None);
        session.HeadshotUrl = await RobloxApi.GetHeadshotAsync(session.UserId, CancellationToken.None);
        ShowSession();
        UpdatePresence();
    }

    private void ShowSession()
    {
        var session = _watcher?.Session;
        // Example: in a game with no looked-up name this shows "In a game", and with tracking off
        // (null session) it shows "Not in a game".
        GameText.Text = session is { InGame: true } ? session.GameName ?? "In a game" : "Not in a game";
        PlayerText.Text = session?.Username is { } name ? "Player: " + name : "";
        RegionText.Text = "Region: " + (session?.Region ?? "—");
        ServerIpText.Text = "Server IP: " + (session?.ServerIp ?? "—");
        JoinText.Text = session?.JoinServerUrl ?? "";
    }

    private void ApplyDiscord()
    {
        if (_config.DiscordRpcEnabled)
            _discord.Start();
        else
            _discord.Stop();
        UpdatePresence();
    }

    private void UpdatePresence()
    {
        if (_config.DiscordRpcEnabled)
            _discord.Update(_watcher?.Session ?? new SessionState(), _best, IsActive);
        DiscordText.Text = _discord.Status;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await ProbeRegionsAsync();

    private async Task ProbeRegionsAsync()
    {
        // A new probe cancels the running one, whose results are then dropped.
        _probe?.Cancel();
        // Kept in a local so that after the await this call checks its own source, not whichever
        // probe replaced it.
        var probe = _probe = new CancellationTokenSource();
        BestText.Text = "Probing regions…";

        var results = await RobloxRegions.ProbeAllAsync(probe.Token);
        // A cancelled probe returns without touching the window; the newer probe owns the list.
        if (probe.IsCancellationRequested)
            return;

        RegionList.ItemsSource = results;
        // The first result with a time becomes best, so the order ProbeAllAsync returns decides
        // it; timeouts have null Milliseconds and are skipped.
        _best = results.FirstOrDefault(r => r.Milliseconds is not null);
        BestText.Text = _best is null ? "No region answered." : $"Best region: {_best.Name} · {_best.Display}";
        UpdatePresence();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The timer stops first so that no Tick runs against the disposed watcher; then the
        // settings are saved and Discord, the watcher and the flag timer are shut down.
        _timer.Stop();
        _config.Save();
        _discord.Stop();
        _watcher?.Dispose();
        Optimizer.DisarmTimer();
        base.OnClosed(e);
    }
}
