using System.IO;
using System.Text.Json;

namespace VoidLauncher;

// User settings, persisted as JSON between runs.
public sealed class AppConfig
{
    // Discord application ID — the purple "Playing …" card on the profile is this app's
    // name + icon.
    public const string DiscordClientId = "YOUR_DISCORD_CLIENT_ID";

    /// <summary>
    /// Initializers act as defaults for any key absent from the JSON, since deserialization only
    /// sets the keys it finds.
    /// </summary>
    public bool DiscordRpcEnabled { get; set; } = true;
    public bool OptimizeEnabled { get; set; } = true;
    public bool HighPriority { get; set; } = true;
    public bool SessionTrackingEnabled { get; set; } = true;
    public bool ServerDetailsEnabled { get; set; } = true;

    public bool ShowGlow { get; set; } = true;

    public string Accent { get; set; } = "violet";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarnoNor");

    private static string LegacyDirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoidLauncher");

    public static string FilePath => Path.Combine(DirectoryPath, "config.json");

    // Never throws — a broken or missing config just means defaults.
    public static AppConfig Load()
    {
        try
        {
            // Prefers the new folder and falls back to the older one only when no file exists
            // there; Save always writes to the new folder, so the legacy file stops being read
            // after the first save.
            var path = File.Exists(FilePath) ? FilePath : Path.Combine(LegacyDirectoryPath, "config.json");
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions) ?? new AppConfig();
        }
        catch
        {
            // Fall through to defaults.
        }
        return new AppConfig();
    }

    public void Save()
    {
        Directory.CreateDirectory(DirectoryPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }
}
