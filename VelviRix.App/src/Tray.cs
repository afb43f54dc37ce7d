/*
 * Keeps a tray icon, its tooltip and its native menu in step with the shared view model `App.VM`.
 * The constructor picks the connected and disconnected images and subscribes to `StatusChanged`
 * and to selected property changes. Both feed `Update`, which swaps the image only when the
 * connection state flips, rewrites the tooltip and calls `BuildMenu`. `BuildMenu` skips the
 * rebuild when a key of menu-relevant state is unchanged. Menu clicks call back into the view
 * model, the window or the app. The constructor publishes the instance through `Current`, and
 * `Dispose` clears it.
 */
using Avalonia.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;

namespace VelviRix.App;

/// <summary>
/// System tray icon with a menu: status, locations, VPN options
/// and window controls — all without the window being open.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly App _app;
    private readonly MainWindow _window;
    private readonly TrayIcon _icon;
    private readonly WindowIcon _on, _off;
    private bool _showingOn;

    public static Tray? Current { get; private set; }

    public Tray(App app, MainWindow window)
    {
        _app = app;
        _window = window;
        _on = new WindowIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png"));
        var offPath = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIconOff.png");
        // With no off image, both states share the connected image, so the icon swap has no
        // visible effect.
        _off = File.Exists(offPath) ? new WindowIcon(offPath) : _on;

        // `_showingOn` records which image is set, so `Update` assigns `Icon` only when
        // `IsConnected` actually changes.
        _showingOn = App.VM.IsConnected;
        _icon = new TrayIcon
        {
            Icon = _showingOn ? _on : _off,
            ToolTipText = "VelviRix VPN",
            IsVisible = true,
        };
        _icon.Clicked += (_, _) => _window.ShowAndActivate();   // left click restores the window
        TrayIcon.SetIcons(app, new TrayIcons { _icon });

        // Forcing the first build gives the icon a menu before any view-model event arrives.
        BuildMenu(force: true);
        App.VM.StatusChanged += Update;
        // `ElapsedText` changes on every tick, so this handler fires often. The tooltip is
        // refreshed each time, while `BuildMenu` filters out unchanged menus.
        App.VM.PropertyChanged += OnViewModelChanged;
        Current = this;
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.ElapsedText) or nameof(MainViewModel.SelectedName)
            or nameof(MainViewModel.AutoConnect) or nameof(MainViewModel.KillSwitch)
            or nameof(MainViewModel.IsPremium))
            Update();
    }

    private void Update()
    {
        var vm = App.VM;
        // For example, going from disconnected to connected flips `_showingOn` to true and sets
        // `_on`, and later ticks leave `Icon` untouched.
        if (vm.IsConnected != _showingOn)
        {
            _showingOn = vm.IsConnected;
            _icon.Icon = _showingOn ? _on : _off;
        }
        _icon.ToolTipText = vm.IsConnected
            ? $"VelviRix · {vm.StatusTitle}\n{vm.SelectedName} · {vm.ElapsedText}"
            : $"VelviRix · {vm.StatusTitle}";
        BuildMenu();
    }

    private string _menuKey = "";

    private void BuildMenu(bool force = false)
    {
        var vm = App.VM;
        var locs = vm.QuickLocations;
        // only rebuild when the menu contents actually change (the elapsed-time tick fires often)
        var key = string.Join('|', vm.IsConnected, vm.IsBusy, vm.AutoConnect, vm.KillSwitch, vm.IsPremium,
            Loc.Current.Code, string.Join(',', locs.Select(l => l.Name + (l.Selected ? "*" : ""))));
        // For example, a connected, idle, premium user with auto-connect on, kill switch off,
        // language "en" and locations A (current) and B yields
        // "True|False|True|False|True|en|A*,B".
        if (!force && key == _menuKey) return;
        _menuKey = key;
        var menu = new NativeMenu();

        var status = new NativeMenuItem("VelviRix · " + vm.StatusTitle) { IsEnabled = false };
        menu.Add(status);
        menu.Add(new NativeMenuItemSeparator());

        // The label reads disconnect while connected or busy, but the click always calls the same
        // toggle.
        var connect = new NativeMenuItem(vm.IsConnected || vm.IsBusy ? Loc.Get("disconnect") : Loc.Get("connect"));
        connect.Click += async (_, _) => await vm.ToggleConnectionAsync(MainViewModel.ConnectOrigin.System);
        menu.Add(connect);

        if (locs.Count > 0)
        {
            var sub = new NativeMenu();
            // Each location entry gives the label, the target passed to `ConnectToAsync`, and a
            // current flag. The current flag checks the radio item and adds the star in the key.
            foreach (var (label, item, isCurrent) in locs)
            {
                var node = new NativeMenuItem(label) { ToggleType = NativeMenuItemToggleType.Radio, IsChecked = isCurrent };
                node.Click += async (_, _) => await vm.ConnectToAsync(item, MainViewModel.ConnectOrigin.System);
                sub.Add(node);
            }
            menu.Add(new NativeMenuItem(Loc.Get("locations_title")) { Menu = sub });
        }

        menu.Add(new NativeMenuItemSeparator());
        var auto = new NativeMenuItem(Loc.Get("auto_connect")) { ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = vm.AutoConnect, IsEnabled = vm.IsPremium };
        // Both checkboxes are disabled for non-premium users. Flipping one raises a property
        // change whose new key forces a rebuild with the new check state.
        auto.Click += (_, _) => vm.AutoConnect = !vm.AutoConnect;
        menu.Add(auto);
        var kill = new NativeMenuItem(Loc.Get("kill_title")) { ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = vm.KillSwitch, IsEnabled = vm.IsPremium };
        kill.Click += (_, _) => vm.KillSwitch = !vm.KillSwitch;
        menu.Add(kill);
        menu.Add(new NativeMenuItemSeparator());

        var open = new NativeMenuItem(Loc.Get("open_velvirix"));
        open.Click += (_, _) => _window.ShowAndActivate();
        menu.Add(open);
        var quit = new NativeMenuItem(Loc.Get("quit_velvirix"));
        quit.Click += (_, _) => _app.Quit();
        menu.Add(quit);

        _icon.Menu = menu;
    }

    /// <summary>Desktop notification via notify-send (libnotify).</summary>
    public void ShowHint(string title, string text)
    {
        // The lookup and process run on the thread pool, so the caller never waits. If
        // `notify-send` is not found, nothing is shown.
        _ = Task.Run(async () =>
        {
            var exe = Notifications.Which("notify-send");
            if (exe == null) return;
            // `ArgumentList` passes the title and text as separate arguments without shell
            // quoting.
            var psi = new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = false };
            psi.ArgumentList.Add("--app-name=VelviRix VPN");
            psi.ArgumentList.Add(title);
            psi.ArgumentList.Add(text);
            using var p = System.Diagnostics.Process.Start(psi);
            if (p != null) await p.WaitForExitAsync();
        });
    }

    public void Dispose()
    {
        // Clearing `Current` means code that reaches the tray through it sees null after disposal.
        App.VM.StatusChanged -= Update;
        App.VM.PropertyChanged -= OnViewModelChanged;
        _icon.IsVisible = false;
        _icon.Dispose();
        Current = null;
    }
}
