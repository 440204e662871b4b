/*
 * Measures round-trip latency to a fixed list of game server regions and maps a server IP back to
 * a region name. ProbeAllAsync starts one ProbeAsync per entry in All at the same time, waits for
 * every one of them, and sorts the results fastest first. Each probe falls back from ICMP to HTTPS
 * to TCP and reports the first time it gets; a null Milliseconds means all three stages failed.
 * NameFromIp works offline from a table keyed by the address's third octet. One HttpClient is
 * created once and shared by every HTTP probe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace VoidLauncher.Services
{
    internal sealed record RobloxRegion(string Name, string Host, string ProbeHost);
    internal sealed record PingResult(string Name, string Host, int? Milliseconds)
    {
        /// <summary>
        /// Formats the measured time or reports a missing one, e.g. 42 becomes "42 ms" and null
        /// becomes "timeout".
        /// </summary>
        public string Display => Milliseconds is int ms ? $"{ms} ms" : "timeout";
    }

    internal static class RobloxRegions
    {
        // Host is a known datacenter IP for the region; ProbeHost is the matching
        // AWS DynamoDB endpoint, used as a fallback target when ICMP is filtered.
        // Treat this as a best-effort reference, not an exhaustive map.
        public static readonly RobloxRegion[] All =
        {
            new("Amsterdam",   "128.116.21.33", "https://dynamodb.eu-west-1.amazonaws.com/"),
            new("London",      "128.116.33.33", "https://dynamodb.eu-west-2.amazonaws.com/"),
            new("Paris",       "128.116.4.33",  "https://dynamodb.eu-west-3.amazonaws.com/"),
            new("Frankfurt",   "128.116.5.33",  "https://dynamodb.eu-central-1.amazonaws.com/"),
            new("Germany",     "128.116.44.33", "https://dynamodb.eu-central-1.amazonaws.com/"),
            new("Warsaw",      "128.116.31.33", "https://dynamodb.eu-central-1.amazonaws.com/"),
            new("Ashburn",     "128.116.53.33", "https://dynamodb.us-east-1.amazonaws.com/"),
            new("New York",    "128.116.32.33", "https://dynamodb.us-east-1.amazonaws.com/"),
            new("Atlanta",     "128.116.22.33", "https://dynamodb.us-east-1.amazonaws.com/"),
            new("Miami",       "128.116.45.33", "https://dynamodb.us-east-1.amazonaws.com/"),
            new("Chicago",     "128.116.101.33","https://dynamodb.us-east-2.amazonaws.com/"),
            new("Dallas",      "128.116.95.33", "https://dynamodb.us-east-2.amazonaws.com/"),
            new("Seattle",     "128.116.115.33","https://dynamodb.us-west-2.amazonaws.com/"),
            new("Los Angeles", "128.116.116.33","https://dynamodb.us-west-1.amazonaws.com/"),
            new("Tokyo",       "128.116.55.33", "https://dynamodb.ap-northeast-1.amazonaws.com/"),
            new("Singapore",   "128.116.50.33", "https://dynamodb.ap-southeast-1.amazonaws.com/"),
            new("Mumbai",      "128.116.104.33","https://dynamodb.ap-south-1.amazonaws.com/"),
            new("Sydney",      "128.116.51.33", "https://dynamodb.ap-southeast-2.amazonaws.com/"),
            new("Hong Kong",   "128.116.30.33", "https://dynamodb.ap-east-1.amazonaws.com/"),
        };

        /// <summary>
        /// Shared by all concurrent probes; its 3 s timeout sits above the 2.5 s cancellation that
        /// HttpAsync applies to each request.
        /// </summary>
        private static readonly HttpClient Http = CreateHttp();

        private static HttpClient CreateHttp()
        {
            var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(3)
            };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "GarnoNor/1.0");
            return http;
        }

        /// <summary>
        /// Keys are third octets of datacenter addresses, and several keys can name one region,
        /// e.g. 116, 1 and 63 all give Los Angeles; some names here, such as San Jose, have no
        /// entry in All.
        /// </summary>
        private static readonly Dictionary<int, string> OctetToRegion = new()
        {
            [115] = "Seattle",
            [116] = "Los Angeles",
            [1]   = "Los Angeles",
            [63]  = "Los Angeles",
            [95]  = "Dallas",
            [101] = "Chicago",
            [48]  = "Chicago",
            [22]  = "Atlanta",
            [99]  = "Atlanta",
            [45]  = "Miami",
            [127] = "Miami",
            [102] = "Ashburn",
            [53]  = "Ashburn",
            [32]  = "New York",
            [33]  = "London",
            [119] = "London",
            [21]  = "Amsterdam",
            [4]   = "Paris",
            [122] = "Paris",
            [5]   = "Frankfurt",
            [44]  = "Germany",
            [123] = "Germany",
            [31]  = "Warsaw",
            [124] = "Warsaw",
            [104] = "Mumbai",
            [55]  = "Tokyo",
            [120] = "Tokyo",
            [50]  = "Singapore",
            [97]  = "Singapore",
            [51]  = "Sydney",
            [30]  = "Hong Kong",
            [118] = "Hong Kong",
            [117] = "San Jose",
        };

        // Resolve an IP back to a region name without any network round trip,
        // using the third octet of the address.
        public static string NameFromIp(string ip)
        {
            var parts = ip.Split('.');
            if (parts.Length == 4 && int.TryParse(parts[2], out var octet) && OctetToRegion.TryGetValue(octet, out var name))
                return name;
            return "Unknown region";
        }

        public static async Task<List<PingResult>> ProbeAllAsync(CancellationToken token)
        {
            var tasks = All.Select(r => ProbeAsync(r, token)).ToArray();
            var results = await Task.WhenAll(tasks);
            // A null time sorts as int.MaxValue, so timed-out regions land after every measured
            // one; OrderBy is stable, so equal times keep the order of All.
            return results.OrderBy(r => r.Milliseconds ?? int.MaxValue).ToList();
        }

        public static async Task<PingResult> ProbeAsync(RobloxRegion region, CancellationToken token)
        {
            // Three-stage probe: an ICMP echo to the datacenter IP, then an HTTPS
            // request to the region's endpoint (any response counts as reachable),
            // then a bare TCP connect to that endpoint's port 443.
            var ping = await IcmpAsync(region.Host, token);
            // Later stages run only when earlier ones fail, so times for different regions can
            // come from different protocols; Host is reported as the datacenter IP even when the
            // time came from ProbeHost.
            if (ping is not null)
                return new PingResult(region.Name, region.Host, ping);

            var http = await HttpAsync(region.ProbeHost, token);
            if (http is not null)
                return new PingResult(region.Name, region.Host, http);

            // Connects to the host name of the probe URL, e.g. dynamodb.eu-west-1.amazonaws.com
            // for Amsterdam.
            var tcp = await TcpAsync(new Uri(region.ProbeHost).Host, token);
            return new PingResult(region.Name, region.Host, tcp);
        }

        private static async Task<int?> IcmpAsync(string host, CancellationToken token)
        {
            try
            {
                using var ping = new Ping();
                // Waits at most 1200 ms; a non-success status or any exception yields null.
                var reply = await ping.SendPingAsync(host, 1200);
                if (reply.Status == IPStatus.Success)
                    return (int)Math.Max(1, reply.RoundtripTime);
            }
            catch { }
            return null;
        }

        private static async Task<int?> HttpAsync(string url, CancellationToken token)
        {
            try
            {
                // Linking lets either the caller's cancellation or the 2.5 s limit abort the
                // request.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(2500);

                var started = Stopwatch.StartNew();
                // ResponseHeadersRead completes once headers arrive, so the body is not timed; the
                // time does include name resolution and the TLS handshake.
                using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                return (int)Math.Max(1, started.ElapsedMilliseconds);
            }
            catch
            {
                // Cancellation is caught here too, so a cancelled probe surfaces as a timeout
                // rather than an exception.
                return null;
            }
        }

        private static async Task<int?> TcpAsync(string host, CancellationToken token)
        {
            // Started before connecting, so the time includes resolving the host name inside
            // ConnectAsync.
            var started = Stopwatch.StartNew();
            try
            {
                using var tcp = new TcpClient();
                using var timeout = new CancellationTokenSource(2500);
                // Either the caller's token or the 2.5 s timer cancels the connect.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, timeout.Token);
                await tcp.ConnectAsync(host, 443, linked.Token);
                return (int)Math.Max(1, started.ElapsedMilliseconds);
            }
            catch
            {
                return null;
            }
        }
    }
}
