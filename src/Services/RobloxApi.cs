/*
 * Looks up display data for the presence through the public Roblox web APIs on one shared
 * HttpClient: a player's name, a game's name and icon, and a player's headshot. Every lookup
 * rejects non-positive ids and checks its in-memory cache first. Network, status and parse
 * failures become a fallback result instead of an exception. Only the game lookup caches its
 * fallback; name and headshot failures are retried on the next call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VoidLauncher.Services;

/// <summary>
/// Defaults to the name Roblox with no thumbnail, which is what a failed or skipped lookup returns.
/// </summary>
internal sealed class GameInfo
{
    public string Name { get; init; } = "Roblox";
    public string? ThumbnailUrl { get; init; }
}

internal static class RobloxApi
{
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Plain dictionaries keyed by user or universe id; entries are only added, never removed, for
    /// the life of the process.
    /// </summary>
    private static readonly Dictionary<long, GameInfo> GameCache = [];
    private static readonly Dictionary<long, string> UserCache = [];
    private static readonly Dictionary<long, string> HeadshotCache = [];

    // GARNONOR_ROBLOX_API (for example http://127.0.0.1:5080) sends every lookup to that server
    // instead, keeping path and query; unset, the URLs are used as written.
    private static string Endpoint(string url) =>
        Environment.GetEnvironmentVariable("GARNONOR_ROBLOX_API") is { Length: > 0 } server
            ? server.TrimEnd('/') + new Uri(url).PathAndQuery
            : url;

    private static HttpClient CreateClient()
    {
        // The 8-second timeout bounds each request; a timed-out request surfaces as an exception,
        // which the callers catch.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "GarnoNor/1.0");
        return client;
    }

    public static async Task<string?> GetUsernameAsync(long userId, CancellationToken token)
    {
        if (userId <= 0)
            return null;

        if (UserCache.TryGetValue(userId, out var cached))
            return cached;

        try
        {
            using var response = await Http.GetAsync(Endpoint($"https://users.roblox.com/v1/users/{userId}"), token);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            var root = document.RootElement;

            var name = root.GetProperty("name").GetString();
            var display = root.TryGetProperty("displayName", out var displayElement)
                ? displayElement.GetString()
                : null;

            // Both names are shown only when they differ: display "Sam" and name "sam_1" give "Sam
            // (@sam_1)", while a blank or identical display name gives just the name.
            var resolved = string.IsNullOrWhiteSpace(display) || display == name
                ? name
                : $"{display} (@{name})";

            // A blank result is returned but not cached, so the next call asks the server again.
            if (!string.IsNullOrWhiteSpace(resolved))
                UserCache[userId] = resolved;

            return resolved;
        }
        catch
        {
            // Any failure, including cancellation through the token, yields null instead of
            // throwing.
            return null;
        }
    }

    public static async Task<GameInfo> GetGameAsync(long universeId, CancellationToken token)
    {
        if (universeId <= 0)
            return new GameInfo();

        if (GameCache.TryGetValue(universeId, out var cached))
            return cached;

        // The name and icon requests are separate, so a failed icon request still keeps a fetched
        // name, and the other way round.
        var name = "Roblox";
        string? thumb = null;

        try
        {
            using var response = await Http.GetAsync(
                Endpoint($"https://games.roblox.com/v1/games?universeIds={universeId}"),
                token);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            var data = document.RootElement.GetProperty("data");
            // An empty data array keeps the default name.
            if (data.GetArrayLength() > 0)
            {
                var game = data[0];
                name = game.GetProperty("name").GetString() ?? name;
            }
        }
        catch
        {
            // Offline or rate-limited; launcher still works.
        }

        try
        {
            using var response = await Http.GetAsync(
                Endpoint($"https://thumbnails.roblox.com/v1/games/icons?universeIds={universeId}&returnPolicy=PlaceHolder&size=512x512&format=Png&isCircular=false"),
                token);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            var data = document.RootElement.GetProperty("data");
            if (data.GetArrayLength() > 0)
            {
                var entry = data[0];
                if (entry.TryGetProperty("imageUrl", out var image))
                    thumb = image.GetString();
            }
        }
        catch
        {
            // Thumbnail is optional.
        }

        var info = new GameInfo { Name = name, ThumbnailUrl = thumb };
        // The result is cached even when both requests failed, so that universe keeps the default
        // name and no icon for the rest of the process.
        GameCache[universeId] = info;
        return info;
    }

    /// <summary>Roblox headshot URL for Discord small image (player profile picture).</summary>
    public static async Task<string?> GetHeadshotAsync(long userId, CancellationToken token)
    {
        if (userId <= 0)
            return null;

        if (HeadshotCache.TryGetValue(userId, out var cached))
            return cached;

        try
        {
            using var response = await Http.GetAsync(
                Endpoint($"https://thumbnails.roblox.com/v1/users/avatar-headshot?userIds={userId}&size=420x420&format=Png&isCircular=false"),
                token);
            response.EnsureSuccessStatusCode();

            await using var stream = await response.Content.ReadAsStreamAsync(token);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: token);
            var data = document.RootElement.GetProperty("data");
            // Only a non-blank image URL is cached and returned; every other outcome returns null
            // and leaves the cache empty for this user.
            if (data.GetArrayLength() > 0 && data[0].TryGetProperty("imageUrl", out var image))
            {
                var url = image.GetString();
                if (!string.IsNullOrWhiteSpace(url))
                {
                    HeadshotCache[userId] = url;
                    return url;
                }
            }
        }
        catch
        {
            // Presence still works with generic assets.
        }

        return null;
    }
}
