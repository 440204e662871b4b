/*
 * Publishes Discord Rich Presence from the watched session state through a DiscordRpcClient. Start
 * creates the client and wires its ready, error and connection-failure events to Connected and
 * Status. Update does nothing until Start has run and the client is initialized; after that, each
 * call builds one presence and sends it. Stop clears and disposes the client and resets the state,
 * and Dispose simply runs Stop.
 */
using System;
using System.Collections.Generic;
using DiscordRPC;
using DiscordRPC.Logging;
using DiscordRPC.Message;

namespace VoidLauncher.Services;

internal sealed class DiscordRpcService : IDisposable
{
    // Discord application id; change this if you use your own Discord app.
    private const string ClientId = "YOUR_DISCORD_APPLICATION_ID";
    private const string GetMelnolorUrl = "https://invite.example/launcher";

    private DiscordRpcClient? _client;
    private string? _clientId;

    public string Status { get; private set; } = "Discord RPC idle";
    public bool Connected { get; private set; }

    public void Start()
    {
        var id = AppConfig.DiscordClientId;
        // The running client is kept when the configured id is unchanged; a changed id or a
        // disposed client goes through Stop and gets a fresh client.
        if (_client is not null && _clientId == id && !_client.IsDisposed)
            return;

        Stop();

        _clientId = id;
        _client = new DiscordRpcClient(_clientId);

        // Besides Stop, these handlers are the only writers of Connected and Status; on an error,
        // the library's message becomes the status text.
        _client.OnReady += (_, _) =>
        {
            Connected = true;
            Status = "Discord RPC connected";
        };

        _client.OnError += (_, e) =>
        {
            Connected = false;
            Status = e.Message;
        };

        _client.OnConnectionFailed += (_, _) =>
        {
            Connected = false;
            Status = "Discord is not running";
        };

        _client.Initialize();
    }

    public void Update(SessionState session, PingResult? best, bool inMenu)
    {
        if (_client is null || !_client.IsInitialized)
            return;

        // An empty thumbnail or headshot URL falls back to the fixed asset keys, so Discord always
        // gets an image key for both slots.
        var presence = new RichPresence
        {
            Type = ActivityType.Playing,
            StatusDisplay = StatusDisplayType.Name,
            Assets = new Assets
            {
                LargeImageKey = string.IsNullOrWhiteSpace(session.ThumbnailUrl)
                    ? "roblox"
                    : session.ThumbnailUrl,
                LargeImageText = session.GameName ?? "GarnoNor",
                SmallImageKey = string.IsNullOrWhiteSpace(session.HeadshotUrl)
                    ? "void"
                    : session.HeadshotUrl,
                SmallImageText = session.Username ?? "GarnoNor"
            }
        };

        var buttons = new List<Button>
        {
            new() { Label = "Get Melnolor", Url = GetMelnolorUrl }
        };

        // The join button is added only when the session has both a positive place id and a game
        // instance id, which is exactly when JoinServerUrl is non-null.
        if (session.JoinServerUrl is { } joinUrl)
            buttons.Add(new Button { Label = "Join Server", Url = joinUrl });

        presence.Buttons = buttons.ToArray();

        // Branch order matters: an active game with a known name wins, then a running client
        // outside the menu, then the menu text; for a best ping named EU at 42 ms, that text reads
        // "Best region EU · 42 ms".
        if (session.InGame && !string.IsNullOrWhiteSpace(session.GameName))
        {
            presence.Details = "Playing " + session.GameName;
            presence.State = (session.Username ?? "Roblox account") + " · " + (session.Region ?? "server");

            if (session.StartedAt is { } started)
                presence.Timestamps = new Timestamps(started);
        }
        else if (!inMenu && RobloxLocator.IsPlayerRunning())
        {
            presence.Details = "In Roblox";
            presence.State = session.Username ?? "Browsing";
        }
        else
        {
            presence.Details = "GarnoNor";
            presence.State = best is null
                ? "In menu"
                : $"Best region {best.Name} · {best.Milliseconds} ms";
        }

        _client.SetPresence(presence);
        _client.Invoke();
    }

    public void Stop()
    {
        // ClearPresence or Dispose can throw if Discord exited first. Dispose runs even when
        // ClearPresence throws, and the state below is reset either way.
        try
        {
            try
            {
                _client?.ClearPresence();
            }
            finally
            {
                _client?.Dispose();
            }
        }
        catch
        {
            // Ignore if Discord closed first.
        }

        _client = null;
        Connected = false;
        Status = "Discord RPC off";
    }

    public void Dispose() => Stop();
}
