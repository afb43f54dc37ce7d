using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;

namespace VelviRix.Daemon.Tests;

/// <summary>The rules the jobs rest on that need no tunnel: the Xray config and the pingBatch answers.</summary>
public sealed class RuleTests
{
    private static JsonObject Outbound(string protocol, string address, string list = "vnext")
        => new()
        {
            ["protocol"] = protocol,
            ["name"] = address,
            ["settings"] = new JsonObject { [list] = new JsonArray(new JsonObject { ["address"] = address, ["port"] = 443 }) },
        };

    [Fact]
    public void Config_puts_the_primary_first_marks_and_pins_servers_and_routes_the_rest_to_proxy()
    {
        var servers = new List<JsonObject>
        {
            Outbound("vless", "a.example"), Outbound("trojan", "192.0.2.7", "servers"), Outbound("vmess", "c.example"),
        };
        var options = new TunnelOptions();
        var pins = new Dictionary<string, string[]> { ["a.example"] = ["192.0.2.10", "192.0.2.11"] };

        var config = JsonNode.Parse(XrayConfigBuilder.Build(servers, 2, 10808, options, pins))!;

        var outbounds = config["outbounds"]!.AsArray().Select(o => o!.AsObject()).ToList();
        Assert.Equal(["proxy", "backup-1", "backup-2", "direct", "block"], outbounds.Select(o => (string)o["tag"]!));
        Assert.Equal(["c.example", "a.example", "192.0.2.7"], outbounds.Take(3).Select(o => XrayConfigBuilder.ServerAddresses(o).Single()));
        Assert.All(outbounds.Take(4), o => Assert.Equal(options.Mark, (int)o["streamSettings"]!["sockopt"]!["mark"]!));
        Assert.Null(outbounds[4]["streamSettings"]);
        Assert.All(outbounds, o => Assert.Null(o["name"]));
        // Only the outbound whose server is a pinned name resolves through Xray's DNS.
        Assert.Equal([null, "UseIP", null], outbounds.Take(3).Select(o => (string?)o["streamSettings"]!["sockopt"]!["domainStrategy"]));
        Assert.Equal(["192.0.2.10", "192.0.2.11"], config["dns"]!["hosts"]!["a.example"]!.AsArray().Select(a => (string)a!));
        Assert.Equal(10808, (int)config["inbounds"]![0]!["port"]!);
        var rules = config["routing"]!["rules"]!.AsArray();
        Assert.Equal("direct", (string)rules[0]!["outboundTag"]!);
        Assert.Contains("127.0.0.0/8", rules[0]!["ip"]!.AsArray().Select(c => (string)c!));
        Assert.Equal(("tcp,udp", "proxy"), ((string)rules[1]!["network"]!, (string)rules[1]!["outboundTag"]!));
        // The caller's outbounds are left as they were.
        Assert.Equal("a.example", (string)servers[0]["name"]!);
        Assert.Null(servers[0]["tag"]);

        Assert.Throws<XrayException>(() => XrayConfigBuilder.Build([], 0, 10808, options));
    }

    private static readonly MethodInfo ParsePingResults =
        typeof(TunnelController).GetMethod("ParsePingResults", BindingFlags.NonPublic | BindingFlags.Static)!;

    [Theory]
    // libXray's JSON-string data, with an explicit index
    [InlineData("\"[{\\\"index\\\":1,\\\"delay\\\":30}]\"", 2, "-,30")]
    // a bare array by position; zero and 10000 ms or more do not count
    [InlineData("[{\"delay\":12.7},{\"delay\":0},{\"delay\":10000}]", 3, "12,-,-")]
    // an object's results: failures and errors stay null, numeric strings count
    [InlineData("{\"results\":[{\"index\":0,\"success\":false,\"delay\":5},{\"index\":1,\"error\":\"refused\",\"delay\":5},{\"index\":2,\"delay\":\"7\"}]}", 3, "-,-,7")]
    // an object without results, and an index out of range
    [InlineData("{\"other\":1}", 2, "-,-")]
    [InlineData("[{\"index\":5,\"delay\":1},3]", 1, "-")]
    // unreadable answers
    [InlineData("\"not json\"", 1, null)]
    [InlineData("42", 1, null)]
    public void Ping_answers_in_each_shape_become_one_delay_per_server(string data, int count, string? expected)
    {
        var delays = (List<int?>?)ParsePingResults.Invoke(null, [JsonNode.Parse(data), count]);

        Assert.Equal(expected, delays is null ? null : string.Join(",", delays.Select(d => d?.ToString() ?? "-")));
    }
}
