/*
 * The provider's API as the app uses it, against the stand-in (stubs/provider/server.py), which
 * Provider starts once per test run on a free port of the test namespace's loopback. Its settings
 * point the app's API hosts (a dead one first), speed test and exit lookup at it before any of the
 * app's classes reads them, and give the run a settings folder of its own.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using VelviRix.App.Core;
using Xunit;

namespace VelviRix.App.Tests;

internal static class Provider
{
    public static string Root { get; private set; } = "";
    public static string Url { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "stubs", "provider", "server.py")))
            Root = Path.GetDirectoryName(Root.TrimEnd('/')) ?? throw new InvalidOperationException("no stubs/provider");
        var server = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(Root, "stubs", "provider", "server.py"), "0" },
            RedirectStandardOutput = true,
        })!;
        Url = "http://127.0.0.1:" + server.StandardOutput.ReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();

        Environment.SetEnvironmentVariable("VELVIRIX_API_HOSTS", $"http://127.0.0.1:1,{Url}");
        Environment.SetEnvironmentVariable("VELVIRIX_SPEEDTEST_BASE", Url);
        Environment.SetEnvironmentVariable("VELVIRIX_TRACE_URLS", $"http://127.0.0.1:1/cdn-cgi/trace,{Url}/cdn-cgi/trace");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("velvirix-app-tests").FullName);
    }

    /// <summary>What the app does first at launch: pick the host that answers, then get a token.</summary>
    public static async Task ReadyAsync()
    {
        await ApiClient.Shared.SelectHostAsync();
        await ApiClient.Shared.EnsureAccessTokenAsync();
    }
}

/// <summary>
/// The shell's settings tests write settings.json directly, which the provider's tests read and
/// write through AppSettings, so this collection runs on its own, after the others.
/// </summary>
[CollectionDefinition("provider", DisableParallelization = true)]
public class ProviderCollection;

[Collection("provider")]
public class ApiTests
{
    [Fact]
    public async Task LaunchSkipsTheDeadHostAndReadsTheRemoteConfig()
    {
        await ApiClient.Shared.SelectHostAsync();
        var config = await new RemoteConfigService().FetchAsync();

        Assert.NotNull(config);
        Assert.Equal("1.0.0", config!.AppVersion);
        Assert.False(config.RequiresUpdate);
        Assert.True(config.AnnouncementsEnabled);
    }

    [Fact]
    public async Task AnnouncementsBringThePinnedOne()
    {
        await Provider.ReadyAsync();
        await AnnouncementsStore.Shared.RefreshAsync(allowed: true);
        // A refresh the app's own launch started may still be running; this one then returns at once.
        for (var i = 0; i < 100 && !AnnouncementsStore.Shared.Items.Any(a => a.Id == 7); i++) await Task.Delay(100);

        // The views' tests may read it meanwhile, which takes it off Home: only what came is checked.
        Assert.Contains(AnnouncementsStore.Shared.Items, a => a.Id == 7 && a.IsPinned && a.Title == "Premium locations added");
        // The stand-in also pins a newer notice for another app, which is neither kept nor let close this one.
        Assert.DoesNotContain(AnnouncementsStore.Shared.Items, a => a.AppId != AnnouncementsStore.AppId);
        Assert.True(AnnouncementsStore.Shared.Enabled);
    }

    [Fact]
    public async Task SpeedTestMeasuresAgainstTheSpeedTestBase()
    {
        var speed = new SpeedTestService();
        var progress = new Progress<double>();

        Assert.InRange(await speed.PingAsync(CancellationToken.None), 0.001, 1000);
        Assert.True(await speed.DownloadAsync(progress, CancellationToken.None) > 0);
        Assert.True(await speed.UploadAsync(progress, CancellationToken.None) > 0);
    }

    [Fact]
    public async Task ExitLookupReadsTheNextTraceWhenOneIsDown()
    {
        var exit = await ExitLocation.LookupAsync(CancellationToken.None);

        Assert.Equal(("nl", "127.0.0.1"), exit);
    }

    [Fact]
    public async Task FailuresCarryTheirCodes()
    {
        await Provider.ReadyAsync();
        var client = ApiClient.Shared;

        var missing = await Assert.ThrowsAsync<ApiException>(() =>
            client.SendAsync<Envelope<string>>("/no/such/path", new Dictionary<string, object?>(), signed: true));
        Assert.Equal(404, missing.StatusCode);

        // "d" of /config/get is a string, not a number.
        var unreadable = await Assert.ThrowsAsync<ApiException>(() =>
            client.SendAsync<Envelope<int>>("/config/get", new Dictionary<string, object?>(), signed: true));
        Assert.Equal(-1, unreadable.StatusCode);

        var unsigned = await Assert.ThrowsAsync<ApiException>(() =>
            client.SendAsync<Envelope<string>>("/config/get", new Dictionary<string, object?>(), signed: false));
        Assert.True(unsigned.IsUnauthorized);
    }

    [Fact]
    public async Task ATokenTheServerNoLongerTakesIsReplacedOnce()
    {
        await Provider.ReadyAsync();
        typeof(ApiClient).GetField("_token", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(ApiClient.Shared, "expired.token");

        using var reply = JsonDocument.Parse(await ApiClient.Shared.SendDataAsync("/config/announces", new Dictionary<string, object>()));

        Assert.Equal("ok", reply.RootElement.GetProperty("m").GetString());
    }
}
