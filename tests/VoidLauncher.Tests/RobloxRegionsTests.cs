/*
 * Checks the mapping of IP addresses to region names and ProbeAsync's three outcomes using only
 * loopback: a ping answer, an HTTP answer, and neither. The HTTP case runs its own listener on a
 * free port and shuts it down when the test ends.
 */
using System.Net;
using System.Net.Sockets;
using VoidLauncher.Services;
using Xunit;

namespace VoidLauncher.Tests;

// Probes only this machine: no test touches RobloxRegions.All.
public class RobloxRegionsTests
{
    [Fact]
    public void NameFromIp_reads_the_third_octet()
    {
        Assert.Equal("Frankfurt", RobloxRegions.NameFromIp("128.116.5.20"));
        Assert.Equal("San Jose", RobloxRegions.NameFromIp("128.116.117.20"));
        Assert.Equal("Unknown region", RobloxRegions.NameFromIp("128.116.250.20"));
        Assert.Equal("Unknown region", RobloxRegions.NameFromIp("128.116.5"));
    }

    [Fact]
    public async Task ProbeAsync_falls_back_from_ping_to_HTTP_and_else_times_out()
    {
        // Loopback answers ping, so a time comes back.
        var pinged = await RobloxRegions.ProbeAsync(new RobloxRegion("Here", "127.0.0.1", "http://127.0.0.1:9/"), default);
        Assert.NotNull(pinged.Milliseconds);

        // A listener that takes connections but never answers would hang the HTTP stage, so this one
        // answers every request with an empty 404.
        using var http = new HttpListener();
        var port = FreePort();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        // With an empty host only the HTTP stage can give a time; any response, even a 404, counts
        // as an answer.
        var viaHttp = await RobloxRegions.ProbeAsync(new RobloxRegion("Web", "", $"http://127.0.0.1:{port}/"), default);
        Assert.NotNull(viaHttp.Milliseconds);
        Assert.Equal($"{viaHttp.Milliseconds} ms", viaHttp.Display);

        // A port freed just before has no listener, so no stage answers and the result reads
        // "timeout".
        var silent = await RobloxRegions.ProbeAsync(new RobloxRegion("None", "", $"http://127.0.0.1:{FreePort()}/"), default);
        Assert.Null(silent.Milliseconds);
        Assert.Equal("timeout", silent.Display);
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick a free port; the listener is disposed on return, which
        // leaves that port free for the caller.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
