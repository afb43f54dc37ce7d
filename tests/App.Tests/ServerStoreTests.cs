/*
 * Locations and server links from the provider's stand-in through ServerStore and LatencyStore,
 * and, behind the premium gate, the store's links through ServiceClient into a running daemon.
 * The daemon runs in network and mount namespaces of its own (with its own copy of the stand-in
 * for its probes and canary) and shares only /run/velvirix with the test, holding its tests.lock
 * (FakeDaemon.ExclusiveSocket) while it serves the control socket there.
 */
using System.Diagnostics;
using VelviRix.App.Core;
using VelviRix.Shared;
using Xunit;

namespace VelviRix.App.Tests;

[Collection("provider")]
public class ServerStoreTests
{
    private static async Task<ServerStore> LoadedAsync()
    {
        await Provider.ReadyAsync();
        var store = new ServerStore();
        await store.LoadAsync();
        Assert.Null(store.LoadError);
        return store;
    }

    private static Func<IReadOnlyList<string>, Task<List<int?>>> Probe(Func<string, int?> delay) =>
        links => Task.FromResult(links.Select(delay).ToList());

    [Fact]
    public async Task LocationsListTheGroupsByTierUnderTheirFixedRows()
    {
        var store = await LoadedAsync();

        Assert.Equal(["Optimal Location", "Germany", "Finland"], store.Recommended.Select(g => g.GroupName));
        Assert.Equal(["The Fastest Server", "Netherlands", "Poland", "United States", "Japan", "Canada"],
            store.AllLocations.Select(g => g.GroupName));
    }

    [Fact]
    public async Task SelectionIsKeptAndFitsTheAccessHeld()
    {
        var store = await LoadedAsync();
        Assert.False(ApiClient.Shared.PremiumAccess);

        store.Select(store.AllLocations.First(g => g.GroupName == "Japan"));
        Assert.Equal("52", new ServerStore().Selected.GroupId);

        Assert.True(store.EnforcePremiumLocation());
        Assert.True(store.Selected.SameAs(ServerGroup.Optimal));
        Assert.True(new ServerStore().Selected.SameAs(ServerGroup.Optimal));
        Assert.False(store.EnforcePremiumLocation());
    }

    [Fact]
    public async Task FindRefusesWhatTheTokenMayNotUse()
    {
        var store = await LoadedAsync();

        var premium = await Assert.ThrowsAsync<ApiException>(() => store.FirstRoundAsync(store.Recommended.ElementAt(1)));
        Assert.Equal(-3, premium.StatusCode);
        var unknown = await Assert.ThrowsAsync<ApiException>(() => store.FirstRoundAsync(new ServerGroup { GroupId = "999" }));
        Assert.Equal(-2, unknown.StatusCode);
    }

    [Fact]
    public async Task LinksComeFastestFirstRoundByRound()
    {
        var store = await LoadedAsync();
        store.Select(store.AllLocations.First(g => g.GroupName == "Netherlands"));

        var ordered = await store.LinksForSelectionAsync(Probe(l => l.Contains(":21201") ? 80 : 20), null);
        Assert.Equal("12", ordered.Group.GroupId);
        Assert.Equal([":21202", ":21201"], ordered.Links.Select(l => l[l.IndexOf(':', 8)..][..6]));

        // No answer from the probe at all: the server's order stands.
        var unprobed = await store.LinksForSelectionAsync(_ => Task.FromResult<List<int?>>(null!), null);
        Assert.Contains(":21201", unprobed.Links[0]);

        // Prefetched configs stand in for the first round; when none of them answers, the
        // second round comes from the server.
        store.Select(store.AllLocations.First(g => g.GroupName == "Poland"));
        var stale = new List<ServerConfig> { new("gone", "vless://x@127.0.0.1:9?type=tcp#gone") };
        var asked = new List<string>();
        var fresh = await store.LinksForSelectionAsync(links =>
        {
            asked.AddRange(links);
            return Task.FromResult(links.Select(l => l.Contains(":21403") ? (int?)5 : null).ToList());
        }, stale);
        Assert.Equal("vless://x@127.0.0.1:9?type=tcp#gone", asked[0]);
        Assert.Equal("14", fresh.Group.GroupId);
        Assert.Single(fresh.Links, l => l.Contains(":21403"));
    }

    [Fact]
    public async Task AGroupThatGivesNoLinkFallsBackToAnother()
    {
        var store = await LoadedAsync();

        // Germany needs premium and so does Fastest: Optimal's free servers are next.
        store.Select(store.Recommended.First(g => g.GroupName == "Germany"));
        var picked = await store.LinksForSelectionAsync(Probe(_ => 10), null);
        Assert.True(picked.Group.SameAs(ServerGroup.Optimal));
        Assert.Contains(":21201", picked.Links[0]);

        // Nothing answers anywhere: the selected group's failure is reported.
        var none = await Assert.ThrowsAsync<ApiException>(() => store.LinksForSelectionAsync(Probe(_ => null), null));
        Assert.Equal(-3, none.StatusCode);
    }
}

/// <summary>A daemon from the build, in namespaces of its own, answering on /run/velvirix.</summary>
public sealed class DaemonFixture : IAsyncLifetime
{
    private Process? _daemon;
    private FileStream? _socket;

    public async Task InitializeAsync()
    {
        _socket = FakeDaemon.ExclusiveSocket();
        var daemon = Path.Combine(Provider.Root, "VelviRix.Daemon", "bin", "Debug", "net10.0", "velvirixd");
        var server = Path.Combine(Provider.Root, "stubs", "provider", "server.py");
        var script = $"""
            set -e
            mount -t sysfs sysfs /sys
            ip link set lo up
            ip link add vrx0 type veth peer name vrx1
            ip link set vrx1 up; ip addr add 192.0.2.2/24 dev vrx0; ip link set vrx0 up
            ip route add default via 192.0.2.1 dev vrx0 onlink
            d=$(mktemp -d); mkdir "$d/u" "$d/w"
            mount -t overlay overlay -o "lowerdir=/etc,upperdir=$d/u,workdir=$d/w" /etc
            rm -f /etc/resolv.conf; echo "nameserver 127.0.0.1" > /etc/resolv.conf
            mkdir -p /var/lib/velvirix /var/log/velvirix
            mount -t tmpfs tmpfs /var/lib/velvirix; mount -t tmpfs tmpfs /var/log/velvirix
            python3 '{server}' 8787 > /dev/null &
            exec env VELVIRIX_PROBE_URLS=http://127.0.0.1:8787/generate_204 '{daemon}'
            """;
        _daemon = Process.Start(new ProcessStartInfo("unshare", ["--net", "--mount", "--propagation", "private", "sh", "-c", script])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _daemon.BeginOutputReadLine();
        _daemon.BeginErrorReadLine();
        for (var i = 0; ; i++)
        {
            try
            {
                await ServiceClient.Shared.StatusAsync();
                return;
            }
            catch (ServiceUnavailableException) when (i < 100 && !_daemon.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    public Task DisposeAsync()
    {
        _daemon?.Kill(entireProcessTree: true);
        _daemon?.WaitForExit();
        _socket?.Dispose();
        return Task.CompletedTask;
    }
}

[Collection("provider")]
public class DaemonJoinTests(DaemonFixture daemon) : IClassFixture<DaemonFixture>
{
    private readonly DaemonFixture _daemon = daemon;

    [Fact]
    public async Task StoreLinksReachTheDaemonsConnect()
    {
        await Provider.ReadyAsync();
        var store = new ServerStore();
        await store.LoadAsync();
        store.Select(store.AllLocations.First(g => g.GroupName == "Poland"));

        // The daemon probes the servers: Warsaw 1 and 2 are closed, Warsaw 3 comes in round two.
        var picked = await store.LinksForSelectionAsync(
            async links => (await ServiceClient.Shared.ProbeAsync(links))?.Delays!, null);
        Assert.Equal("14", picked.Group.GroupId);
        Assert.Single(picked.Links, l => l.Contains(":21403"));

        var connected = await ServiceClient.Shared.ConnectAsync(picked.Links, killSwitch: false);
        try
        {
            Assert.True(connected?.Ok, connected?.Error);
            Assert.Equal(TunnelState.Connected, connected!.Status?.State);
        }
        finally
        {
            await ServiceClient.Shared.DisconnectAsync();
        }
    }

    [Fact]
    public async Task LatencyIsTheFastestServerOfEachGroup()
    {
        await Provider.ReadyAsync();
        var store = new ServerStore();
        await store.LoadAsync();
        var latency = new LatencyStore();
        var measured = new Dictionary<string, int?>();
        latency.Measured += (id, ms) => measured[id] = ms;

        var groups = store.AllLocations.ToList();
        await latency.MeasureAsync(groups, busy: true, act => act(), force: false);
        Assert.Empty(measured);
        await latency.MeasureAsync(groups, busy: false, act => act(), force: false);

        Assert.NotNull(latency.ValueFor("12"));  // Amsterdam's servers listen
        Assert.Null(latency.ValueFor("14"));     // Warsaw 1 and 2 are the first round, both closed
        Assert.True(measured.ContainsKey("51")); // United States: premium, so nothing to probe
        Assert.Null(measured["51"]);
    }
}
