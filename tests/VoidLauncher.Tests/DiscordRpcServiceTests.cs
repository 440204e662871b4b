/*
 * Drives DiscordRpcService against the process started from discord_ipc.py under a temporary
 * XDG_RUNTIME_DIR, and parses each activity that process receives as JSON. The first case walks
 * through connecting, a game, the menu with a best region, the plain menu and stopping; the second
 * checks the status text when nothing is listening.
 */
using System.Text.Json;
using VoidLauncher.Services;
using Xunit;

namespace VoidLauncher.Tests;

public class DiscordRpcServiceTests
{
    [Fact]
    public void Presence_reaches_the_Discord_client_stand_in()
    {
        using var home = new TempHome("XDG_RUNTIME_DIR");
        using var discord = new Stub("discord_ipc.py");
        discord.Next();
        using var rpc = new DiscordRpcService();
        // Sends nothing before Start: the first activity the client gets is the game below.
        rpc.Update(new SessionState(), null, true);
        rpc.Start();
        Stub.WaitFor(() => rpc.Connected);
        Assert.Equal("Discord RPC connected", rpc.Status);

        var session = new SessionState
        {
            InGame = true, GameName = "Crossroads", Username = "Fan (@roblox_fan)", Region = "London",
            PlaceId = 1818, GameInstanceId = "0f8fad5b-d9cb-469f-a165-70867728950e", StartedAt = DateTime.UtcNow,
        };
        // In a game, details name the game and state joins the user and region; a session with a
        // place and an instance id gets two buttons.
        rpc.Update(session, null, false);
        var game = JsonDocument.Parse(discord.Next()).RootElement;
        Assert.Equal("Playing Crossroads", game.GetProperty("details").GetString());
        Assert.Equal("Fan (@roblox_fan) · London", game.GetProperty("state").GetString());
        Assert.True(game.GetProperty("timestamps").GetProperty("start").GetInt64() > 0);
        Assert.Equal(["Get Melnolor", "Join Server"],
            game.GetProperty("buttons").EnumerateArray().Select(b => b.GetProperty("label").GetString()));

        // In the menu with a best region, state shows its name and time, and only the first button
        // remains.
        rpc.Update(new SessionState(), new PingResult("Paris", "127.0.0.1", 23), true);
        var menu = JsonDocument.Parse(discord.Next()).RootElement;
        Assert.Equal("Best region Paris · 23 ms", menu.GetProperty("state").GetString());
        Assert.Single(menu.GetProperty("buttons").EnumerateArray());

        // Without a best region, state falls back to "In menu".
        rpc.Update(new SessionState(), null, true);
        Assert.Equal("In menu", JsonDocument.Parse(discord.Next()).RootElement.GetProperty("state").GetString());

        rpc.Stop();
        Assert.Equal("Discord RPC off", rpc.Status);
        Assert.False(rpc.Connected);
    }

    [Fact]
    public void Without_Discord_Start_reports_it()
    {
        using var home = new TempHome("XDG_RUNTIME_DIR");
        using var rpc = new DiscordRpcService();
        rpc.Start();
        // Start does not throw when no client is listening; it reports through Status, which is
        // waited on because connecting takes time.
        Stub.WaitFor(() => rpc.Status == "Discord is not running");
        Assert.False(rpc.Connected);
    }
}
