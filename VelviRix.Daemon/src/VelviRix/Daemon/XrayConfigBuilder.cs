/*
 * Turns a list of server outbound objects and tunnel options into one compact JSON configuration
 * string for the proxy engine. Build clones each server outbound, tags the primary "proxy" and the
 * rest "backup-N", and stamps every outbound with the packet mark through Sockopt. It then appends
 * fixed direct and block outbounds, a loopback SOCKS inbound, the DNS section from BuildDns, and
 * two routing rules. ServerAddresses reads an outbound's server host names so Build can tell which
 * servers have pinned addresses. No state is shared between calls except the constant CIDR list.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelviRix.Daemon;

public static class XrayConfigBuilder
{
    /// <summary>
    /// Destinations sent to the direct outbound; they form the first routing rule, ahead of the
    /// catch-all rule that sends all tcp and udp to "proxy".
    /// </summary>
    private static readonly string[] DirectCidrs =
    [
        "10.0.0.0/8",
        "100.64.0.0/10",
        "127.0.0.0/8",
        "169.254.0.0/16",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "224.0.0.0/4",
        "255.255.255.255/32",
        "::1/128",
        "fc00::/7",
        "fe80::/10"
    ];

    /// <summary>
    /// DNS servers are kept in configured order and queries ask for IPv4 only; the hosts map is
    /// added only when pinned hosts are given and non-empty.
    /// </summary>
    private static JsonObject BuildDns(TunnelOptions options, IReadOnlyDictionary<string, string[]>? pinnedHosts)
    {
        var dns = new JsonObject
        {
            ["servers"] = new JsonArray(options.DnsServers.Select(s => (JsonNode?)JsonValue.Create(s)).ToArray()),
            ["queryStrategy"] = "UseIPv4"
        };
        if (pinnedHosts is not null && pinnedHosts.Count > 0)
        {
            var hosts = new JsonObject();
            // Each host name maps to every address in its array, so an empty array gives that host
            // an empty list.
            foreach (var (hostName, serverIps) in pinnedHosts)
            {
                hosts[hostName] = new JsonArray(serverIps.Select(ip => (JsonNode?)JsonValue.Create(ip)).ToArray());
            }
            dns["hosts"] = hosts;
        }
        return dns;
    }

    /// <summary>
    /// Returns the outbound's streamSettings.sockopt object and creates any missing level along the
    /// way, so callers can write keys into it in place; a non-object value at either key is
    /// replaced by an empty object.
    /// </summary>
    private static JsonObject Sockopt(JsonObject outbound)
    {
        var streamSettings = outbound["streamSettings"] as JsonObject ?? new JsonObject();
        outbound["streamSettings"] = streamSettings;
        var sockopt = streamSettings["sockopt"] as JsonObject ?? new JsonObject();
        streamSettings["sockopt"] = sockopt;
        return sockopt;
    }

    /// <summary>
    /// Throws XrayException on an empty list; primary is an index into serverOutbounds, and the
    /// inputs are deep-cloned, so the caller's objects are never modified.
    /// </summary>
    public static string Build(
        IReadOnlyList<JsonObject> serverOutbounds,
        int primary,
        int socksPort,
        TunnelOptions options,
        IReadOnlyDictionary<string, string[]>? pinnedHosts = null)
    {
        if (serverOutbounds.Count == 0)
        {
            throw new XrayException("no server");
        }
        var outbounds = new JsonArray();
        // Puts the primary first and the others in ascending index order; with three servers and
        // primary 2 the order is 2, 0, 1, which gives tags proxy, backup-1, backup-2.
        var order = Enumerable.Range(0, serverOutbounds.Count)
            .OrderBy(i => i == primary ? 0 : 1)
            .ThenBy(i => i)
            .ToList();
        var n = 1;
        foreach (var i in order)
        {
            var outbound = (JsonObject)serverOutbounds[i].DeepClone();
            outbound.Remove("name");
            // n advances only for backups, so backup numbers start at 1 and have no gaps.
            outbound["tag"] = i == primary ? "proxy" : $"backup-{n++}";
            var sockopt = Sockopt(outbound);
            sockopt["mark"] = options.Mark;
            // When any of this outbound's server addresses is a pinned host name, UseIP makes the
            // outbound resolve its server through the engine's own DNS, which carries the pinned
            // hosts map.
            if (pinnedHosts is not null && pinnedHosts.Count > 0
                && ServerAddresses(outbound).Any(pinnedHosts.ContainsKey))
            {
                sockopt["domainStrategy"] = "UseIP";
            }
            outbounds.Add(outbound);
        }
        // The direct outbound gets the same mark, so both bypassed and proxied traffic leaving the
        // engine is marked.
        var directOutbound = new JsonObject
        {
            ["tag"] = "direct",
            ["protocol"] = "freedom"
        };
        Sockopt(directOutbound)["mark"] = options.Mark;
        outbounds.Add(directOutbound);
        outbounds.Add(new JsonObject
        {
            ["tag"] = "block",
            ["protocol"] = "blackhole"
        });
        // The access log is always off; an error log file is set only when a path is given.
        var log = new JsonObject
        {
            ["loglevel"] = options.LogLevel,
            ["access"] = "none"
        };
        if (!string.IsNullOrEmpty(options.ErrorLogPath))
        {
            log["error"] = options.ErrorLogPath;
        }
        // AsIs routing does not resolve domains, so the CIDR rule matches only destinations given
        // as IP addresses; sniffing with routeOnly uses the sniffed domain for routing only,
        // without rewriting the destination.
        var config = new JsonObject
        {
            ["log"] = log,
            ["dns"] = BuildDns(options, pinnedHosts),
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["port"] = socksPort,
                ["protocol"] = "socks",
                ["settings"] = new JsonObject
                {
                    ["auth"] = "noauth",
                    ["udp"] = true,
                    ["ip"] = "127.0.0.1"
                },
                ["sniffing"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["destOverride"] = new JsonArray("http", "tls", "quic"),
                    ["routeOnly"] = true
                }
            }),
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "AsIs",
                ["rules"] = new JsonArray(
                    new JsonObject
                    {
                        ["type"] = "field",
                        ["ip"] = new JsonArray(DirectCidrs.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray()),
                        ["outboundTag"] = "direct"
                    },
                    new JsonObject
                    {
                        ["type"] = "field",
                        ["network"] = "tcp,udp",
                        ["outboundTag"] = "proxy"
                    })
            }
        };
        return config.ToJsonString();
    }

    /// <summary>
    /// Lazily yields string addresses from settings.address, then from each entry of settings.vnext
    /// and settings.servers. Missing settings, non-object entries and non-string values are
    /// skipped, and duplicates are yielded as found. Build's Any stops at the first match.
    /// </summary>
    public static IEnumerable<string> ServerAddresses(JsonObject outbound)
    {
        if (outbound["settings"] is not JsonObject settings)
        {
            yield break;
        }
        if (settings["address"] is { } single && single.GetValueKind() == JsonValueKind.String)
        {
            yield return settings["address"]!.GetValue<string>();
        }
        foreach (var arrayName in new[] { "vnext", "servers" })
        {
            if (settings[arrayName] is not JsonArray items)
            {
                continue;
            }
            foreach (var item in items)
            {
                if (item is JsonObject entry && entry["address"] is { } address && address.GetValueKind() == JsonValueKind.String)
                {
                    yield return entry["address"]!.GetValue<string>();
                }
            }
        }
    }
}
