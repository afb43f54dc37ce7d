/*
 * Drives the daemon's jobs over its control socket inside the sandbox and checks what each job
 * does to the network namespace. DaemonJobTests share one DaemonHost fixture, which serves the
 * socket from this test process, and each test sends a PipeRequest through SendAsync and reads
 * back the status, delays or usage. NetworkState snapshots taken before and after a job show that
 * rules, table 2026, the nft ruleset, resolv.conf and gntun0 go back to how they were. Tests that
 * connect send Disconnect afterwards, mostly in a finally, so later tests start disconnected.
 * DaemonProcessTests instead start the built velvirixd binary, holding tests.lock so that no other
 * server takes the socket meanwhile.
 */
using System.Net.Sockets;
using System.Text.Json.Nodes;
using VelviRix.Shared;
using Xunit;
using static VelviRix.Daemon.Tests.DaemonHost;

namespace VelviRix.Daemon.Tests;

/// <summary>
/// Each daemon job over the control socket, through the libXray and hev-socks5-tunnel stand-ins.
/// Runs inside stubs/sandbox.sh --test; the tests of this class run one after another.
/// </summary>
public sealed class DaemonJobTests : IClassFixture<DaemonHost>
{
    /// <summary>
    /// The server named here is the canary's port, which accepts connections, so this link serves
    /// as the working server in every test.
    /// </summary>
    private static readonly string Good = Canary.Link(Canary.Port, "good");

    [Fact]
    public async Task Status_is_disconnected_with_the_engine_version()
    {
        PipeResponse response = await SendAsync(PipeCommands.Status);
        // XrayVersion may still be null just after start, so Status is asked again up to 40 times,
        // 50 ms apart (about 2 s), stopping once a version is reported.
        for (int i = 0; i < 40 && response.Status!.XrayVersion is null; i++)
        {
            await Task.Delay(50);
            response = await SendAsync(PipeCommands.Status);
        }

        Assert.True(response.Ok);
        Assert.Equal(TunnelState.Disconnected, response.Status!.State);
        // The version is checked against LibXray.Version() in this process, and "unknown" is
        // rejected outright.
        Assert.Equal(LibXray.Version(), response.Status.XrayVersion);
        Assert.NotEqual("unknown", response.Status.XrayVersion);
        Assert.Equal("1.0.0", response.Status.ServiceVersion);
    }

    /// <summary>
    /// Runs once without and once with the kill switch; the snapshot at the end must match in both
    /// cases.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Connect_brings_the_tunnel_up_and_disconnect_puts_the_host_back(bool killSwitch)
    {
        string before = NetworkState();

        // The second link points at a port nothing listens on; with the good link first, the
        // connect still succeeds.
        PipeResponse connected = await SendAsync(PipeCommands.Connect, killSwitch,
            Good, Canary.Link(Canary.ClosedPort(), "second"));
        try
        {
            Assert.True(connected.Ok, connected.Error);
            Assert.Equal(TunnelState.Connected, connected.Status!.State);
            Assert.Equal(killSwitch, connected.Status.KillSwitch);
            Assert.NotNull(connected.Status.ConnectedSince);
            Assert.True(LinuxNetwork.InterfaceUp("gntun0"));
            Assert.Contains("default dev gntun0", Sh("ip", "route", "show", "table", "2026"));
            string rules = Sh("ip", "rule");
            // Rule 9000 sends marked traffic to main, 9001 uses main for anything but a default
            // route (suppress_prefixlength 0), and 9002 sends the rest to table 2026, whose
            // default route is gntun0.
            Assert.Contains("9000:\tfrom all fwmark 0x1b6 lookup main", rules);
            Assert.Contains("9001:\tfrom all lookup main suppress_prefixlength 0", rules);
            Assert.Contains("9002:\tfrom all lookup 2026", rules);
            // Lines are trimmed so they can be matched whole: "udp dport 53 drop" is present
            // either way, while a bare "drop" line appears only with the kill switch.
            string[] firewall = Sh("nft", "list", "table", "inet", "velvirix").Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Contains("udp dport 53 drop", firewall);
            Assert.Equal(killSwitch, firewall.Contains("drop"));
            string resolv = File.ReadAllText("/etc/resolv.conf");
            Assert.All(new TunnelOptions().DnsServers, dns => Assert.Contains($"nameserver {dns}", resolv));
            // The new resolv.conf must not occur inside the earlier snapshot, which holds the old
            // file, so the file was really rewritten.
            Assert.DoesNotContain(resolv, before);

            PipeResponse probe = await SendAsync(PipeCommands.Probe, false, Good);
            Assert.False(probe.Ok);
            Assert.Equal("Disconnect before testing servers.", probe.Error);
        }
        finally
        {
            // Disconnecting also clears the kill switch flag and ConnectedSince.
            PipeResponse disconnected = await SendAsync(PipeCommands.Disconnect);
            Assert.True(disconnected.Ok);
            Assert.Equal(TunnelState.Disconnected, disconnected.Status!.State);
            Assert.False(disconnected.Status.KillSwitch);
            Assert.Null(disconnected.Status.ConnectedSince);
        }
        Assert.Equal(before, NetworkState());
    }

    [Fact]
    public async Task Connect_cleans_the_links_skips_a_server_that_fails_and_keeps_no_credential_on_disk()
    {
        // Padding and the upper-case scheme check that links are trimmed and that the scheme is
        // read regardless of case.
        string unstartable = " TROJAN://secret-password@127.0.0.1:0#bad ";
        string reality = $"vless://reality-user@127.0.0.1:{Canary.Port}?security=reality&pbk=PUBLICKEY&sid=ab#r";
        string ss = $"ss://{Convert.ToBase64String("aes-256-gcm:ss-password"u8)}@127.0.0.1:{Canary.Port}#ss";
        string vmess = "vmess://" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            $"{{\"add\":\"127.0.0.1\",\"port\":{Canary.Port},\"id\":\"vmess-user\",\"ps\":\"vm\"}}"));

        // The repeated reality link and the https link drop out, leaving trojan, vless,
        // shadowsocks and vmess; trojan fails to start, so vless becomes "proxy" and trojan is
        // kept as "backup-1".
        PipeResponse connected = await SendAsync(PipeCommands.Connect, false,
            unstartable, reality, reality, "https://example.invalid/", ss, vmess);
        try
        {
            Assert.True(connected.Ok, connected.Error);
            string saved = File.ReadAllText(DaemonPaths.LastConfig);
            var outbounds = JsonNode.Parse(saved)!["outbounds"]!.AsArray();
            // Trimmed, filtered, deduplicated and cut to four; the first failed to start, so the
            // second is the primary and the others follow in order.
            Assert.Equal(["proxy", "backup-1", "backup-2", "backup-3", "direct", "block"],
                outbounds.Select(o => (string)o!["tag"]!));
            Assert.Equal(["vless", "trojan", "shadowsocks", "vmess", "freedom", "blackhole"],
                outbounds.Select(o => (string)o!["protocol"]!));
            // None of the passwords, user ids or the public key may appear in the saved config.
            Assert.All(["secret-password", "reality-user", "PUBLICKEY", "ss-password", "vmess-user"],
                secret => Assert.DoesNotContain(secret, saved));
        }
        finally
        {
            await SendAsync(PipeCommands.Disconnect);
        }
    }

    [Fact]
    public async Task Probe_gives_delays_in_input_order_with_null_where_no_server_answers()
    {
        // Input order is good, closed port, unsupported scheme, then good padded with spaces; each
        // delay stays at its input's position.
        PipeResponse probe = await SendAsync(PipeCommands.Probe, false,
            Good, Canary.Link(Canary.ClosedPort()), "http://not-a-server", $"  {Good}  ");

        Assert.True(probe.Ok, probe.Error);
        Assert.Equal(4, probe.Delays!.Count);
        Assert.InRange(probe.Delays[0]!.Value, 1, 5000);
        Assert.Null(probe.Delays[1]);
        Assert.Null(probe.Delays[2]);
        // The padded link is trimmed before probing, so it gets a delay like the first one.
        Assert.NotNull(probe.Delays[3]);

        // A probe with no links succeeds with an empty list instead of failing.
        PipeResponse empty = await SendAsync(PipeCommands.Probe);
        Assert.True(empty.Ok);
        Assert.Empty(empty.Delays!);
    }

    [Fact]
    public async Task Usage_counts_the_tunnel_bytes_into_today_and_reset_clears_them()
    {
        // Local date in the same yyyy-MM-dd form as DailyUsage.Day; today's upload before
        // connecting is the baseline.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        long before = (await SendAsync(PipeCommands.Usage)).Usage!.Single(d => d.Day == today).Upload;
        Assert.True((await SendAsync(PipeCommands.Connect, false, Good)).Ok);
        List<DailyUsage> days;
        try
        {
            // Anything not local is routed into gntun0, where the stand-in drops it.
            using var udp = new UdpClient();
            // 100 datagrams of 1000 bytes come to 100,000 bytes; the loop below polls up to 120
            // times, 100 ms apart (about 12 s), until today's upload has grown by at least that.
            for (int i = 0; i < 100; i++)
                udp.Send(new byte[1000], 1000, "198.18.0.2", 9);
            days = (await SendAsync(PipeCommands.Usage)).Usage!;
            for (int i = 0; i < 120 && days[^1].Upload < before + 100_000; i++)
            {
                await Task.Delay(100);
                days = (await SendAsync(PipeCommands.Usage)).Usage!;
            }
        }
        finally
        {
            await SendAsync(PipeCommands.Disconnect);
        }

        // The window is 30 days, from 29 days ago up to today, in ascending order; yyyy-MM-dd
        // sorts ordinally by date.
        Assert.Equal(30, days.Count);
        Assert.Equal(today, days[^1].Day);
        Assert.Equal(DateTime.Now.Date.AddDays(-29).ToString("yyyy-MM-dd"), days[0].Day);
        Assert.Equal(days.Select(d => d.Day).Order(StringComparer.Ordinal), days.Select(d => d.Day));
        Assert.InRange(days[^1].Upload, before + 100_000, long.MaxValue);

        PipeResponse reset = await SendAsync(PipeCommands.ResetUsage);
        Assert.True(reset.Ok);
        Assert.Equal(30, reset.Usage!.Count);
        // The reset reply still lists all 30 days, each with zero bytes.
        Assert.All(reset.Usage, d => Assert.Equal(0, d.Download + d.Upload));
    }

    [Fact]
    public async Task Watchdog_brings_the_interface_back_when_tun2socks_dies()
    {
        PipeResponse connected = await SendAsync(PipeCommands.Connect, true, Good);
        try
        {
            Assert.True(connected.Ok, connected.Error);
            int first = Tun2SocksPid()!.Value;
            System.Diagnostics.Process.GetProcessById(first).Kill();
            // Waiting for the old gntun0 to vanish first means the next wait sees a rebuilt
            // interface, not the one that was already there; Until does not throw on timeout, so
            // the assertions after it decide.
            await Until(() => !Directory.Exists("/sys/class/net/gntun0"), 3);
            await Until(() => Tun2SocksPid() is { } pid && pid != first && LinuxNetwork.InterfaceUp("gntun0")
                && Sh("ip", "route", "show", "table", "2026").Contains("default dev gntun0"), 12);

            Assert.True(LinuxNetwork.InterfaceUp("gntun0"));
            Assert.Contains("default dev gntun0", Sh("ip", "route", "show", "table", "2026"));
            PipeResponse status = await SendAsync(PipeCommands.Status);
            // The state can still read Reconnecting right after the repair, so Status is polled up
            // to 50 times, 100 ms apart.
            for (int i = 0; i < 50 && status.Status!.State == TunnelState.Reconnecting; i++)
            {
                await Task.Delay(100);
                status = await SendAsync(PipeCommands.Status);
            }
            Assert.Equal(TunnelState.Connected, status.Status!.State);
            // Uptime and the kill switch survive the repair.
            Assert.Equal(connected.Status!.ConnectedSince, status.Status.ConnectedSince);
            Assert.True(status.Status.KillSwitch);
        }
        finally
        {
            await SendAsync(PipeCommands.Disconnect);
        }
    }

    [Fact]
    public async Task Bad_requests_get_their_errors()
    {
        // An unsupported scheme plus a blank entry leave no usable link, so the request is refused
        // with this message.
        PipeResponse unsupported = await SendAsync(PipeCommands.Connect, false, "http://example.invalid/", " ");
        Assert.False(unsupported.Ok);
        Assert.Equal("No valid server link.", unsupported.Error);

        // A supported scheme the engine cannot read ends the connect as Failed, without the kill
        // switch it asked for.
        PipeResponse unreadable = await SendAsync(PipeCommands.Connect, true, "vless://garbage");
        Assert.False(unreadable.Ok);
        Assert.Equal(TunnelState.Failed, unreadable.Status!.State);
        Assert.Equal(unreadable.Error, unreadable.Status.LastError);
        Assert.False(unreadable.Status.KillSwitch);

        PipeResponse unknown = await SendAsync("frob");
        Assert.False(unknown.Ok);
        Assert.Equal("Unknown command", unknown.Error);
        await SendAsync(PipeCommands.Disconnect);
    }
}

/// <summary>
/// velvirixd itself, started with its canaries at an address that routes into gntun0, where the
/// stand-in answers nothing.
/// </summary>
public sealed class DaemonProcessTests
{
    [Fact]
    public async Task Connect_fails_and_takes_the_tunnel_down_when_no_canary_answers_through_it()
    {
        // The lock is held for the whole test, so neither the fixture nor the app's tests serve
        // the socket while velvirixd does; disposing it releases the socket.
        using var socket = await TakeSocketAsync();
        string before = NetworkState();
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "velvirixd"));
        // With the probe aimed into gntun0, the tunnel comes up but the post-connect probe gets no
        // answer, so the connect must fail and roll back.
        start.Environment["VELVIRIX_PROBE_URLS"] = "http://198.18.0.2/generate_204";
        using var daemon = System.Diagnostics.Process.Start(start)!;
        try
        {
            // Waits for the new process to answer before sending the connect.
            await AnswersAsync();

            PipeResponse connected = await SendAsync(PipeCommands.Connect, true, Canary.Link(Canary.Port));

            Assert.False(connected.Ok);
            Assert.Equal(TunnelState.Failed, connected.Status!.State);
            Assert.False(Directory.Exists("/sys/class/net/gntun0"));
            Assert.Equal(before, NetworkState());
        }
        finally
        {
            daemon.Kill(true);
            daemon.WaitForExit();
        }
    }
}
