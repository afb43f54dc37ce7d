/*
 * Three independent helpers that the UI reads on demand: an exit-country lookup over HTTP, a
 * speed-test record kept as JSON in app settings, and a reader for the tunnel adapter's kernel
 * byte counters. The only shared state is the one HTTP client used by the lookup. Each helper
 * catches its own failures and returns null, or a fallback name, instead of throwing. The one
 * exception is a cancelled lookup, which still propagates.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia.Threading;

namespace VelviRix.App.Core;

/// <summary>Last-known exit country, fetched from Cloudflare's public trace endpoint.</summary>
public static class ExitLocation
{
    /// <summary>
    /// One client serves every lookup. With no proxy, requests take the system route. Pooled
    /// connections are dropped after 30 seconds, so a lookup after a route change does not reuse an
    /// older socket for longer than that. Each request gives up after 8 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromSeconds(30),
        UseProxy = false,
    })
    { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Tried in order. An exception or a non-success status on one URL moves on to the next.
    /// </summary>
    private static readonly string[] TraceUrls =
        Environment.GetEnvironmentVariable("VELVIRIX_TRACE_URLS")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ??
    [
        "https://www.cloudflare.com/cdn-cgi/trace",
        "https://1.1.1.1/cdn-cgi/trace",
    ];

    /// <summary>
    /// Returns (countryCode, publicIpOrNull) for the current exit. Null when unreachable.
    /// </summary>
    public static async Task<(string Code, string? Ip)?> LookupAsync(CancellationToken token)
    {
        foreach (var url in TraceUrls)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // Asks caches not to serve a stored reply, because the answer changes whenever the
                // exit changes.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                };
                using var response = await Http.SendAsync(request, token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                string? loc = null;
                string? ip = null;
                // The body is made of key=value lines, and only loc and ip are kept. A later
                // duplicate key overwrites an earlier one, and Trim also removes a trailing
                // carriage return. For example, a line "loc=DE" sets loc to "DE".
                foreach (var raw in body.Split('\n'))
                {
                    if (raw.StartsWith("loc=", StringComparison.Ordinal))
                    {
                        loc = raw[4..].Trim();
                    }
                    else if (raw.StartsWith("ip=", StringComparison.Ordinal))
                    {
                        ip = raw[3..].Trim();
                    }
                }

                // Only a two-letter alphabetic code other than XX or T1 is accepted. Anything else
                // falls through to the next URL, and if no URL qualifies the method returns null.
                // The code is lowercased, so DE becomes de.
                if (loc is { Length: 2 } && loc.All(char.IsLetter) && loc != "XX" && loc != "T1")
                {
                    return (loc.ToLowerInvariant(), ip);
                }
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // Endpoint down: try the next one.
            }
        }

        return null;
    }

    public static string CountryName(string code)
    {
        try
        {
            // An unknown code makes RegionInfo throw, and the code itself is then shown uppercased
            // instead of a name.
            return Loc.Get(new RegionInfo(code.ToUpperInvariant()).EnglishName);
        }
        catch
        {
            return code.ToUpperInvariant();
        }
    }
}

/// <summary>Last completed speed-test result, stored in the app's settings.</summary>
public sealed record LastSpeedTest(double Download, double Upload, double Ping, DateTimeOffset Date)
{
    const string Key = "lastSpeedTest";

    /// <summary>
    /// Deserializes the text written by Save on every access. A missing key, empty text or JSON
    /// that fails to deserialize all yield null, so a corrupt entry behaves like no result.
    /// </summary>
    public static LastSpeedTest? Stored
    {
        get
        {
            var text = AppSettings.GetString(Key);
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<LastSpeedTest>(text);
            }
            catch
            {
                return null;
            }
        }
    }

    public void Save() => AppSettings.Set(Key, JsonSerializer.Serialize(this));

    public static void Clear() => AppSettings.Remove(Key);
}

/// <summary>Real traffic meter from the kernel tunnel adapter counters.</summary>
public static class AdapterTraffic
{
    /// <summary>(rxBytes, txBytes) of the live adapter, or null when there is no kernel adapter.</summary>
    public static (long Rx, long Tx)? Read()
    {
        try
        {
            // Counters come from sysfs for the interface named gntun0. When that directory is
            // absent, there is nothing to read and null is returned.
            var directory = "/sys/class/net/gntun0/statistics";
            if (!Directory.Exists(directory))
            {
                return null;
            }

            // Both values are cumulative counters kept by the kernel. A read or parse failure,
            // such as the interface disappearing after the directory check, yields null rather
            // than throwing.
            var rx = long.Parse(File.ReadAllText(Path.Combine(directory, "rx_bytes")).Trim());
            var tx = long.Parse(File.ReadAllText(Path.Combine(directory, "tx_bytes")).Trim());
            return (rx, tx);
        }
        catch
        {
            return null;
        }
    }
}
