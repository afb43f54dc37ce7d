/*
 * These tests drive TunnelController against loopback endpoints only. The Loopback fixture is
 * shared by every test in the class through IClassFixture. It points the post-connect probe at a
 * local HTTP canary and opens two listening sockets that stand in for proxy servers. Each test
 * gets a fresh controller, calls ConnectAsync, DisconnectAsync or ProbeAsync, and then checks the
 * config written to ServicePaths.LastConfig and the process-wide LibXray state. Dispose shuts the
 * tunnel down after every test, so a running Xray does not carry over into the next one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using VelviRix.Shared;
using Xunit;

namespace VelviRix.Service.Tests;

/// <summary>
/// A canary on 127.0.0.1 answering 204, which VELVIRIX_PROBE_URLS points the post-connect probe
/// at, and two listening "servers". ServicePaths' folder is removed again if the tests made it.
/// </summary>
public sealed class Loopback : IDisposable
{
    private readonly TcpListener _canary = Listen();
    /// <summary>
    /// This is read before any test runs, so Dispose deletes the data folder only when the test run
    /// created it.
    /// </summary>
    private readonly bool _hadDataDirectory = Directory.Exists(ServicePaths.DataDirectory);
    public readonly TcpListener ServerA = Listen();
    public readonly TcpListener ServerB = Listen();

    public Loopback()
    {
        // The environment variable is process-wide and is set in the fixture constructor, so it is
        // in place before any controller runs its probe.
        Environment.SetEnvironmentVariable("VELVIRIX_PROBE_URLS", $"http://127.0.0.1:{Port(_canary)}/generate_204");
        // This is a fire-and-forget accept loop. It ends only when Dispose stops the listener and
        // the pending accept fails.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _canary.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // A single read of up to 4096 bytes is taken as the whole request, which is never
                // parsed. Every connection gets the same 204 reply and is then closed by the
                // using.
                await stream.ReadAsync(new byte[4096]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    "HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            }
        });
    }

    public static TcpListener Listen()
    {
        // Port 0 lets the OS choose a free port, which Port reads back afterwards.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // No code ever accepts on ServerA or ServerB. A backlog of 64 lets the OS complete
        // connections to them anyway, so connects and delay probes succeed.
        listener.Start(64);
        return listener;
    }

    public static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>
    /// The user id in this link is the credential. The first test checks that its first eight
    /// characters never reach the config file on disk.
    /// </summary>
    public static string Link(int port, string name = "srv")
        => $"vless://0b1c2d3e-aaaa-4bbb-8ccc-123456789abc@127.0.0.1:{port}?encryption=none&type=tcp#{name}";

    public void Dispose()
    {
        _canary.Stop();
        ServerA.Stop();
        ServerB.Stop();
        if (!_hadDataDirectory)
            Directory.Delete(ServicePaths.DataDirectory, true);
    }
}

public sealed class TunnelControllerTests : IClassFixture<Loopback>, IDisposable
{
    private readonly Loopback _net;
    private readonly TunnelController _tunnel = new(NullLogger<TunnelController>.Instance);

    public TunnelControllerTests(Loopback net) => _net = net;

    public void Dispose()
    {
        // LibXray is queried through static calls, so a tunnel left running here would make
        // another test's IsRunning checks wrong.
        _tunnel.Shutdown();
        _tunnel.Dispose();
    }

    private string LinkA => Loopback.Link(Loopback.Port(_net.ServerA), "a");
    private string LinkB => Loopback.Link(Loopback.Port(_net.ServerB), "b");

    private static JsonObject LastConfig() => (JsonObject)JsonNode.Parse(File.ReadAllText(ServicePaths.LastConfig));

    private static string[] Tags(JsonObject config)
        => config["outbounds"].AsArray().Select(o => (string)o["tag"]).ToArray();

    private static string[] BlockLeaks(JsonObject config)
        => config["inbounds"][0]["settings"]["autoSystemWfpBlockLeak"].AsArray().Select(n => (string)n).ToArray();

    [Fact]
    public async Task ConnectRunsXrayWithProxyAndBackupThenDisconnectStopsIt()
    {
        File.Delete(ServicePaths.LastConfig);

        // The second link has surrounding spaces and the third repeats the first. After trimming
        // and removing duplicates, two servers remain, which gives proxy and backup-1.
        var connected = await _tunnel.ConnectAsync([LinkA, " " + LinkB + " ", LinkA], false, default);

        Assert.True(connected.Ok, connected.Error);
        Assert.Equal(TunnelState.Connected, connected.Status.State);
        Assert.NotNull(connected.Status.ConnectedSince);
        Assert.False(connected.Status.KillSwitch);
        Assert.True(LibXray.IsRunning());
        var config = LastConfig();
        // The duplicate link is dropped: one primary, one backup, then direct and block.
        Assert.Equal(["proxy", "backup-1", "direct", "block"], Tags(config));
        Assert.Equal("tun", (string)config["inbounds"][0]["protocol"]);
        Assert.DoesNotContain("allexceptlan", BlockLeaks(config));
        // The copy on disk carries no credential.
        Assert.DoesNotContain("0b1c2d3e", File.ReadAllText(ServicePaths.LastConfig));

        // No server test while the tunnel is up.
        var probe = await _tunnel.ProbeAsync([LinkA], default);
        // The probe is refused while a tunnel is connected.
        Assert.False(probe.Ok);

        var disconnected = await _tunnel.DisconnectAsync(default);

        Assert.True(disconnected.Ok);
        Assert.Equal(TunnelState.Disconnected, disconnected.Status.State);
        Assert.Null(disconnected.Status.ConnectedSince);
        Assert.False(LibXray.IsRunning());
    }

    [Fact]
    public async Task KillSwitchAddsAllExceptLan()
    {
        var connected = await _tunnel.ConnectAsync([LinkA], true, default);

        Assert.True(connected.Ok, connected.Error);
        Assert.True(connected.Status.KillSwitch);
        Assert.Equal(["dns", "misconfigtun", "allexceptlan"], BlockLeaks(LastConfig()));
    }

    [Fact]
    public async Task AServerXrayCannotStartWithIsSkippedForTheNext()
    {
        // Port 0 converts, but Xray refuses it as the proxy outbound.
        string broken = "trojan://secret@127.0.0.1:0#broken";

        // The broken server comes first but cannot start as proxy, so LinkA is promoted to proxy
        // and the broken one is kept as backup-1.
        var connected = await _tunnel.ConnectAsync([broken, LinkA], false, default);

        Assert.True(connected.Ok, connected.Error);
        var outbounds = LastConfig()["outbounds"].AsArray();
        Assert.Equal(("proxy", "vless"), ((string)outbounds[0]["tag"], (string)outbounds[0]["protocol"]));
        Assert.Equal(("backup-1", "trojan"), ((string)outbounds[1]["tag"], (string)outbounds[1]["protocol"]));

        // With no server Xray can start with, the connect fails with Xray's reason.
        await _tunnel.DisconnectAsync(default);
        var failed = await _tunnel.ConnectAsync([broken], false, default);

        Assert.False(failed.Ok);
        Assert.Equal(TunnelState.Failed, failed.Status.State);
        Assert.Contains("no valid server address and port", failed.Status.LastError);
    }

    [Fact]
    public async Task WatchdogRestartsXrayThatStopped()
    {
        Assert.True((await _tunnel.ConnectAsync([LinkA], false, default)).Ok);

        // Xray is stopped from outside the controller. The test then polls up to 100 times at 100
        // ms each, about 10 seconds, waiting for the watchdog to start it again.
        LibXray.Stop();
        for (int i = 0; i < 100 && !LibXray.IsRunning(); i++)
            await Task.Delay(100);

        Assert.True(LibXray.IsRunning());
        Assert.Equal(TunnelState.Connected, _tunnel.Snapshot().State);
    }

    [Fact]
    public async Task ConnectRefusesAnEmptyOrUnsupportedLinkList()
    {
        var empty = await _tunnel.ConnectAsync([], false, default);
        // The http scheme is unsupported and the second entry is blank. Neither gives a server, so
        // Xray never starts and the state stays Disconnected.
        var unsupported = await _tunnel.ConnectAsync(["http://127.0.0.1/", "  "], false, default);

        Assert.False(empty.Ok);
        Assert.Equal("No valid server link.", empty.Error);
        Assert.False(unsupported.Ok);
        Assert.Equal(TunnelState.Disconnected, unsupported.Status.State);
        Assert.False(LibXray.IsRunning());
    }

    [Fact]
    public async Task ProbeGivesDelaysInInputOrderWithNullForAClosedPort()
    {
        // The test reserves a free port and stops its listener right away, so a connection to that
        // port is refused.
        var closed = Loopback.Listen();
        int closedPort = Loopback.Port(closed);
        closed.Stop();

        // The unsupported link gets a null delay in its own position rather than being dropped, so
        // the four delays line up with the four links in input order.
        var probe = await _tunnel.ProbeAsync([LinkB, Loopback.Link(closedPort), "http://127.0.0.1/", LinkA], default);

        Assert.True(probe.Ok, probe.Error);
        Assert.Equal(4, probe.Delays.Count);
        Assert.NotNull(probe.Delays[0]);
        Assert.Null(probe.Delays[1]);
        Assert.Null(probe.Delays[2]);
        Assert.NotNull(probe.Delays[3]);
    }
}
