/*
 * The app's start and its shell as App joins them: the window opens on Home and each tab opens
 * its view, closing hides to the tray whose Open and Quit work, a second launch hands its command
 * over the single-instance socket, and with no service the banner's fix runs ServiceSetup to its
 * failure message. FakeDaemon answers on the daemon's control socket for the tests that need one;
 * it and the no-service tests hold /run/velvirix/tests.lock, so tests of other projects that serve
 * that socket can take turns with them (run inside `stubs/sandbox.sh --test`).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using System.Net.Sockets;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.App.Views;
using VelviRix.Shared;
using Xunit;

namespace VelviRix.App.Tests;

internal static class Ui
{
    /// <summary>Lets the UI thread run until the condition holds; fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(50);
        }
    }

    public static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    public static T Find<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().First(c => c.Name == name);

    public static ShellView Shell => (ShellView)App.MainWindow!.FindControl<ContentControl>("ShellHost")!.Content!;

    public static object? Page => Find<TransitioningContentControl>(Shell, "PageHost").Content;
}

/// <summary>
/// The daemon's side of the control socket for one test: answers status, usage, resetUsage and
/// disconnect from its own state and records every command it was sent.
/// </summary>
internal sealed class FakeDaemon : IDisposable
{
    private readonly FileStream _lock = ExclusiveSocket();
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);

    public TunnelState State { get; set; }
    public List<DailyUsage> Usage { get; } = [];
    public List<string> Commands { get; } = [];

    public FakeDaemon()
    {
        File.Delete(ControlSocket.Path);
        _listener.Bind(new UnixDomainSocketEndPoint(ControlSocket.Path));
        _listener.Listen(8);
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Keeps the control socket to this test while it runs; without it nothing answers there.</summary>
    public static FileStream ExclusiveSocket()
    {
        Directory.CreateDirectory(ControlSocket.Directory);
        for (var i = 0; ; i++)
        {
            try
            {
                return new FileStream(Path.Combine(ControlSocket.Directory, "tests.lock"), FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (i < 600)
            {
                Thread.Sleep(100);
            }
        }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptAsync();
            await using var stream = new NetworkStream(client);
            var request = await PipeJson.ReadLineAsync<PipeRequest>(stream, CancellationToken.None);
            if (request is null) continue;
            lock (Commands)
            {
                Commands.Add(request.Command);
                if (request.Command == PipeCommands.Disconnect) State = TunnelState.Disconnected;
                if (request.Command == PipeCommands.ResetUsage) Usage.Clear();
            }
            await PipeJson.WriteLineAsync(stream, new PipeResponse
            {
                Ok = true,
                Status = new TunnelStatus { State = State },
                Usage = request.Command is PipeCommands.Usage or PipeCommands.ResetUsage ? [.. Usage] : null,
            }, CancellationToken.None);
        }
    }

    public bool Received(string command)
    {
        lock (Commands) return Commands.Contains(command);
    }

    public void Dispose()
    {
        _listener.Dispose();
        File.Delete(ControlSocket.Path);
        _lock.Dispose();
    }
}

[Collection("shell")]
public class ShellTests
{
    [AvaloniaFact]
    public void Start_opens_the_window_on_home_and_each_tab_opens_its_view()
    {
        Assert.NotNull(App.VM);
        Assert.True(App.MainWindow!.IsVisible);
        Assert.IsType<HomeView>(Ui.Page);

        var expected = new Dictionary<string, Type>
        {
            ["LocationsItem"] = typeof(LocationsView),
            ["AccountItem"] = typeof(AccountView),
            ["StatsItem"] = typeof(StatsView),
            ["SettingsItem"] = typeof(SettingsView),
            ["HomeItem"] = typeof(HomeView),
        };
        foreach (var (tab, view) in expected)
        {
            var button = Ui.Find<Button>(Ui.Shell, tab);
            Ui.Click(button);
            Assert.IsType(view, Ui.Page);
            Assert.True(button.Classes.Contains("selected"));
        }

        App.VM.OpenAnnouncements();
        Assert.IsType<AnnouncementsView>(Ui.Page);
    }

    [AvaloniaFact]
    public void Closing_hides_to_the_tray_whose_open_and_quit_work()
    {
        var window = App.MainWindow!;
        window.Close();
        Assert.False(window.IsVisible);
        Assert.Same(window, App.MainWindow);
        Assert.True(AppSettings.GetBool("closedToTrayHintShown"));

        var menu = TrayIcon.GetIcons(Application.Current!)![0].Menu!.Items.OfType<NativeMenuItem>().ToList();
        void Choose(string key) =>
            ((INativeMenuItemExporterEventsImplBridge)menu.First(i => i.Header == Loc.Get(key))).RaiseClicked();

        Choose("open_velvirix");
        Assert.True(window.IsVisible);

        var socket = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")!, "velvirix-app.sock");
        Assert.True(File.Exists(socket));
        Choose("quit_velvirix");
        Assert.False(window.IsVisible);
        Assert.Null(App.MainWindow);
        Assert.Null(Tray.Current);
        Assert.False(File.Exists(socket));
    }

    [AvaloniaFact]
    public async Task A_second_launch_hands_its_command_to_the_running_app()
    {
        var window = App.MainWindow!;
        window.Hide();
        Assert.True(SingleInstance.HandOffToRunningInstance(["--open"]));
        await Ui.Until(() => window.IsVisible);

        // Commands wait for the launch to finish; a toggle without premium opens the account page.
        await Ui.Until(() => App.VM.IsReady, 30);
        Assert.True(SingleInstance.HandOffToRunningInstance(["velvirix://toggle"]));
        await Ui.Until(() => App.VM.HasPremiumNotice);
        Assert.IsType<AccountView>(Ui.Page);
    }

    [AvaloniaFact]
    public async Task Without_the_service_the_banner_shows_and_its_fix_ends_in_the_failure_message()
    {
        using var alone = FakeDaemon.ExclusiveSocket();
        // An AppImage's bundled installer is what makes the service fixable here.
        var appDir = Directory.CreateTempSubdirectory("velvirix-appdir").FullName;
        Directory.CreateDirectory(Path.Combine(appDir, "usr", "lib", "velvirix"));
        File.WriteAllText(Path.Combine(appDir, "usr", "lib", "velvirix", "install-service.sh"), "exit 1\n");
        Environment.SetEnvironmentVariable("APPDIR", appDir);
        try
        {
            App.MainWindow!.BuildShell();
            var banner = Ui.Shell.GetLogicalDescendants().OfType<Border>().First(b => b.Classes.Contains("error"));
            await Ui.Until(() => banner.IsVisible);

            var fix = banner.GetLogicalDescendants().OfType<Button>().Single();
            Assert.True(fix.IsVisible);
            Ui.Click(fix);
            var text = App.MainWindow.FindControl<TextBlock>("DialogText")!;
            await Ui.Until(() => App.MainWindow.FindControl<Grid>("DialogLayer")!.IsVisible);
            Assert.Equal(Loc.Get("service_start_failed"), text.Text);
        }
        finally
        {
            Environment.SetEnvironmentVariable("APPDIR", null);
        }
    }

    [AvaloniaFact]
    public async Task Stats_shows_the_daily_usage_and_reset_clears_it()
    {
        using var daemon = new FakeDaemon();
        daemon.Usage.Add(new DailyUsage { Day = DateTime.Today.ToString("yyyy-MM-dd"), Download = 3_000_000, Upload = 1_000_000 });
        App.VM.RequestNavigation(AppPage.Stats);
        var stats = Assert.IsType<StatsView>(Ui.Page);
        var total = Ui.Find<TextBlock>(stats, "TotalText");
        await Ui.Until(() => total.Text == ByteFormat.Format(4_000_000));
        Assert.False(Ui.Find<TextBlock>(stats, "NoUsageText").IsVisible);

        Ui.Click(Ui.Find<Button>(stats, "ResetButton"));
        Ui.Click(App.MainWindow!.FindControl<Button>("DialogPrimary")!);
        await Ui.Until(() => daemon.Received(PipeCommands.ResetUsage));
        await Ui.Until(() => Ui.Find<TextBlock>(stats, "NoUsageText").IsVisible);
        Assert.Equal(ByteFormat.Format(0), total.Text);
    }
}
