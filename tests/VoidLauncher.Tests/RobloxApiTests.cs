/*
 * Checks RobloxApi's username, game and headshot lookups against the process started from
 * roblox_api.py, whose address from Next is put in GARNONOR_ROBLOX_API and cleared in finally. One
 * case covers found and unknown ids; the other points at a port where nothing answers. In both
 * cases, a failed lookup gives null or a default game rather than an exception.
 */
using VoidLauncher.Services;
using Xunit;

namespace VoidLauncher.Tests;

// RobloxApi caches for the process, so each case asks for ids no other case uses.
public class RobloxApiTests
{
    [Fact]
    public async Task Lookups_are_answered_by_the_web_API_stand_in()
    {
        using var api = new Stub("roblox_api.py");
        Environment.SetEnvironmentVariable("GARNONOR_ROBLOX_API", api.Next());
        try
        {
            // A user with a display name comes back as the display name plus @name; a user without
            // one comes back as the plain name.
            Assert.Equal("Fan (@roblox_fan)", await RobloxApi.GetUsernameAsync(1, default));
            Assert.Equal("plainname", await RobloxApi.GetUsernameAsync(2, default));
            var game = await RobloxApi.GetGameAsync(13058, default);
            Assert.Equal(("Crossroads", "https://thumbs.example/games/13058.png"), (game.Name, game.ThumbnailUrl));
            Assert.Equal("https://thumbs.example/users/1.png", await RobloxApi.GetHeadshotAsync(1, default));

            // Id 404 is unknown to the server: the user lookups give null, and the game lookup
            // gives the name "Roblox" with no thumbnail.
            Assert.Null(await RobloxApi.GetUsernameAsync(404, default));
            Assert.Null(await RobloxApi.GetHeadshotAsync(404, default));
            var unknown = await RobloxApi.GetGameAsync(404, default);
            Assert.Equal(("Roblox", null), (unknown.Name, unknown.ThumbnailUrl));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GARNONOR_ROBLOX_API", null);
        }
    }

    [Fact]
    public async Task Without_an_answer_lookups_give_null_or_the_default_game()
    {
        // A port nothing listens on: the stand-in is started and stopped to find one.
        using (var api = new Stub("roblox_api.py"))
            Environment.SetEnvironmentVariable("GARNONOR_ROBLOX_API", api.Next());
        try
        {
            // The ids 0, -1 and 42 are asked for by no other case, so none of these answers can
            // come from the cache.
            Assert.Null(await RobloxApi.GetUsernameAsync(0, default));
            Assert.Null(await RobloxApi.GetHeadshotAsync(-1, default));
            Assert.Equal("Roblox", (await RobloxApi.GetGameAsync(0, default)).Name);

            Assert.Null(await RobloxApi.GetUsernameAsync(42, default));
            Assert.Null(await RobloxApi.GetHeadshotAsync(42, default));
            Assert.Equal("Roblox", (await RobloxApi.GetGameAsync(42, default)).Name);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GARNONOR_ROBLOX_API", null);
        }
    }
}
