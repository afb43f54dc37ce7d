/*
 * Turns a list of saved server outbounds plus tunnel options into one xray-core JSON configuration
 * string. Build clones each server, tags the chosen one proxy and the rest as numbered backups,
 * and switches servers whose hostname is pinned to UseIP, while BuildDns writes the matching
 * static hosts map. It then adds fixed direct and block outbounds, a tun inbound built from
 * TunnelOptions, and routing that sends private ranges direct and everything else to proxy.
 * Nothing is cached, so every call builds a fresh document.
 */
using System.Text.Json.Nodes;

namespace VelviRix.Service;

/// <summary>
/// System-level tunnel options; the defaults suit the service.
/// </summary>
public sealed class TunnelOptions
{
    /// <summary>Wintun adapter name; also written as the interface's
    /// description.</summary>
    public string AdapterName { get; init; } = "VelviRix";

    /// <summary>
    /// Adapter GUID passed to the tun inbound.
    /// </summary>
    public string AdapterGuid { get; init; } = "6E0C3B2A-5F1D-4B7E-9C21-0D4A9E6B7F10";

    /// <summary>
    /// Copied unchanged into the tun inbound's mtu setting.
    /// </summary>
    public int Mtu { get; init; } = 1500;

    /// <summary>
    /// DNS servers for proxied traffic.
    /// </summary>
    public string[] DnsServers { get; init; } = ["1.1.1.1", "8.8.8.8"];

    /// <summary>
    /// Written as the log section's loglevel; access logging is always off.
    /// </summary>
    public string LogLevel { get; init; } = "warning";

    /// <summary>Null or empty disables the error log.</summary>
    public string ErrorLogPath { get; init; }
}

/// <summary>
/// Builds the complete xray-core JSON document.
/// </summary>
public static class XrayConfigBuilder
{
    /// <summary>
    /// Destinations the originating machine may still reach directly: LAN,
    /// loopback, and multicast/broadcast.
    /// </summary>
    private static readonly string[] DirectCidrs =
    [
        "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16",
        "172.16.0.0/12", "192.168.0.0/16", "224.0.0.0/4", "255.255.255.255/32",
        "::1/128", "fc00::/7", "fe80::/10",
    ];

    private static JsonObject BuildDns(TunnelOptions options, IReadOnlyDictionary<string, string[]> pinnedHosts)
    {
        // The same server list also goes into the tun inbound's dns field, and queryStrategy
        // UseIPv4 asks only for IPv4 answers.
        var dns = new JsonObject
        {
            ["servers"] = new JsonArray(options.DnsServers.Select(s => (JsonNode)s).ToArray()),
            ["queryStrategy"] = "UseIPv4",
        };

        // Each pinned host maps to an array of its IPs in input order; with no pins, the hosts key
        // is left out entirely.
        if (pinnedHosts is not null && pinnedHosts.Count > 0)
        {
            var hosts = new JsonObject();
            foreach (var (host, ips) in pinnedHosts)
                hosts[host] = new JsonArray(ips.Select(ip => (JsonNode)ip).ToArray());
            dns["hosts"] = hosts;
        }

        return dns;
    }

    /// <param name="serverOutbounds">Server entries; the one at <paramref name="primary"/> is the user's pick.</param>
    /// <param name="primary">Index of the user's pick in <paramref name="serverOutbounds"/>.</param>
    /// <param name="killSwitch">
    /// When on, the tunnel also blocks everything but LAN traffic outside it.
    /// </param>
    /// <param name="pinnedHosts">
    /// Server hostname → its resolved IPs, wired into the dns component's
    /// static <c>hosts</c> map. Null/empty omits the map.
    /// </param>
    public static string Build(
        IReadOnlyList<JsonObject> serverOutbounds,
        int primary,
        bool killSwitch,
        TunnelOptions options,
        IReadOnlyDictionary<string, string[]> pinnedHosts = null)
    {
        // Without at least one server, nothing would carry the proxy tag that the final routing
        // rule targets.
        if (serverOutbounds.Count == 0)
            throw new XrayException("no server");

        var outbounds = new JsonArray();

        // Dialling order: the picked server first, then every remaining saved
        // server in the original order.
        var dialOrder = Enumerable.Range(0, serverOutbounds.Count)
            .OrderBy(i => i == primary ? 0 : 1).ThenBy(i => i)
            .ToList();

        // Example: three servers with primary 1 give the dial order 1, 0, 2 and the tags proxy,
        // backup-1, backup-2; backupNumber counts only backups, so the numbering follows dial
        // order with no gaps.
        int backupNumber = 1;
        foreach (int position in dialOrder)
        {
            // DeepClone keeps the Remove and tag writes off the caller's objects, so the same list
            // can be built again.
            var ob = (JsonObject)serverOutbounds[position].DeepClone();
            ob.Remove("name");                         // display remark, not an xray field
            ob["tag"] = position == primary ? "proxy" : $"backup-{backupNumber++}";

            // An outbound that dials a pinned hostname resolves it through the
            // dns hosts map, so its sockopt is switched to UseIP.
            if (pinnedHosts is not null && pinnedHosts.Count > 0
                && ServerAddresses(ob).Any(pinnedHosts.ContainsKey))
            {
                // Missing streamSettings or sockopt objects are created and attached, and existing
                // ones are edited in place so their other keys survive.
                var stream = ob["streamSettings"] as JsonObject ?? new JsonObject();
                ob["streamSettings"] = stream;
                var sock = stream["sockopt"] as JsonObject ?? new JsonObject();
                stream["sockopt"] = sock;
                sock["domainStrategy"] = "UseIP";
            }

            outbounds.Add(ob);
        }

        // Fixed outbounds appended after all servers; the first routing rule refers to direct by
        // its tag.
        outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" });
        outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });

        // These values feed autoSystemWfpBlockLeak on the tun inbound below, and the kill switch
        // adds the third one.
        var blockLeaks = new JsonArray("dns", "misconfigtun");
        if (killSwitch)
            blockLeaks.Add("allexceptlan");

        var log = new JsonObject
        {
            ["loglevel"] = options.LogLevel,
            ["access"] = "none",
        };
        // A null or empty path leaves the error key out, so no error log file is configured.
        if (!string.IsNullOrEmpty(options.ErrorLogPath))
            log["error"] = options.ErrorLogPath;

        var config = new JsonObject
        {
            ["log"] = log,
            ["dns"] = BuildDns(options, pinnedHosts),
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    // The adapter name, description, GUID, MTU and DNS come from TunnelOptions,
                    // while the gateway prefixes and the whole-address-space routing table are
                    // fixed.
                    ["tag"] = "tun-in",
                    ["protocol"] = "tun",
                    ["settings"] = new JsonObject
                    {
                        ["name"] = options.AdapterName,
                        ["desc"] = options.AdapterName,
                        ["guid"] = options.AdapterGuid,
                        ["mtu"] = options.Mtu,
                        ["gateway"] = new JsonArray("172.19.0.1/30", "fdfe:dcba:9876::1/126"),
                        ["dns"] = new JsonArray(options.DnsServers.Select(s => (JsonNode)s).ToArray()),
                        ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0"),
                        ["autoOutboundsInterface"] = "auto",
                        ["autoSystemWfpBlockLeak"] = blockLeaks,
                    },
                    // Sniffing resolves hostnames from TLS SNI / HTTP Host.
                    ["sniffing"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["destOverride"] = new JsonArray("http", "tls", "quic"),
                        // routeOnly: use sniffed names for routing rules while
                        // the original (IP) destination is what gets dialled.
                        ["routeOnly"] = true,
                    },
                },
            },
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "AsIs",
                ["rules"] = new JsonArray
                {
                    new JsonObject
                    {
                        // Rules are tried in order, so LAN, loopback and multicast addresses match
                        // this rule first and leave directly; all other TCP and UDP then goes to
                        // the proxy-tagged outbound.
                        ["type"] = "field",
                        ["ip"] = new JsonArray(DirectCidrs.Select(c => (JsonNode)c).ToArray()),
                        ["outboundTag"] = "direct",
                    },
                    new JsonObject {["type"] = "field", ["network"] = "tcp,udp", ["outboundTag"] = "proxy"},
                },
            },
        };

        return config.ToJsonString();
    }

    /// <summary>
    /// Every server address an outbound dials out to: settings.address,
    /// settings.vnext[].address and settings.servers[].address, wherever it is
    /// a string. Drives which entries get the UseIP sockopt override.
    /// </summary>
    public static IEnumerable<string> ServerAddresses(JsonObject outbound)
    {
        // An outbound with no settings object yields nothing, and results are produced lazily, so
        // Any in Build stops at the first pinned match.
        var settings = outbound["settings"] as JsonObject;
        if (settings is null)
            yield break;

        // Addresses that are not JSON strings, such as numbers or nulls, are skipped rather than
        // converted.
        if (settings["address"]?.GetValueKind() == System.Text.Json.JsonValueKind.String)
            yield return settings["address"]!.GetValue<string>();

        // Both list forms are checked, so an outbound with vnext and servers yields addresses from
        // each, vnext first.
        foreach (string listName in new[] { "vnext", "servers" })
        {
            if (settings[listName] is not JsonArray servers)
                continue;

            foreach (JsonNode server in servers)
            {
                if (server is JsonObject o && o["address"]?.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    yield return o["address"]!.GetValue<string>();
            }
        }
    }
}
