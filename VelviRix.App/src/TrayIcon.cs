/*
 * Puts the app icon in the notification area and keeps it in step with App.VM. State and property
 * events redraw the tooltip and swap between the on and grey icons, and the hotkey setting
 * registers or drops Ctrl+Alt+G. A subclass procedure on the main window receives the icon's
 * callback messages, the hotkey and the Shell's TaskbarCreated broadcast. It turns them into
 * window activation, the context menu, a connection toggle or re-adding the icon. Dispose undoes
 * each step the constructor took: events, hotkey, icon, subclass and icon handles.
 */
using System;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using WinRT.Interop;
using static VelviRix.App.NativeMethods;

namespace VelviRix.App;

/// Native notification-area icon, fed by the same MainViewModel as the UI — so it
/// mirrors the same state, elapsed timer and locations, on every action and on state
/// changes. If the Shell restarts, the icon is added again (TaskbarCreated).
public sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Set at the end of construction and cleared in Dispose, so callers see null until the icon
    /// exists.
    /// </summary>
    public static TrayIcon? Current { get; private set; }
    private const int CallbackMessage = 0x8000 + 0x47; // WM_APP+0x47
    private const int IconId = 1;
    private const int CmdOpen = 1, CmdToggle = 2, CmdQuit = 3, CmdAutoConnect = 4, CmdKillSwitch = 5;
    /// <summary>
    /// Location items take IDs from 100 up: the third quick location gets 102, leaving the low IDs
    /// for the fixed commands.
    /// </summary>
    private const int CmdLocationBase = 100;
    private const int HotkeyId = 0x474E; // "GN" for VelviRix (arbitrary process-unique)

    private readonly MainWindow _window;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// Held in a field so the delegate stays alive while native code holds the subclass pointer; a
    /// delegate kept only in a local could be collected.
    /// </summary>
    private readonly SubclassProc _proc;
    private readonly uint _taskbarCreated;
    private IntPtr _icon;
    private IntPtr _iconOff; // grey variant
    /// <summary>
    /// True only after NIM_ADD succeeded; tooltip and balloon updates do nothing while it is false.
    /// </summary>
    private bool _added;
    private bool _showingOn;
    private bool _hotkeyRegistered;
    private string _tip = "";

    public TrayIcon(MainWindow window)
    {
        _window = window;
        _hwnd = WindowNative.GetWindowHandle(window);
        _taskbarCreated = RegisterWindowMessage("TaskbarCreated");
        _proc = WindowProc;
        // The hotkey ID doubles as the subclass ID, and RemoveWindowSubclass in Dispose passes the
        // same procedure and ID.
        SetWindowSubclass(_hwnd, _proc, HotkeyId, 0);

        var ico = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        // Small-icon width from system metrics, so both icons load at the size the notification
        // area shows.
        int size = GetSystemMetrics(SM_CXSMICON);
        _icon = LoadImage(IntPtr.Zero, ico, IMAGE_ICON, size, size, LR_LOADFROMFILE);

        // Optional grey variant (AppIconOff.ico) — if absent the on-icon is used.
        var offIco = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIconOff.ico");
        _iconOff = LoadImage(IntPtr.Zero, offIco, IMAGE_ICON, size, size, LR_LOADFROMFILE);
        if (_iconOff == IntPtr.Zero) _iconOff = _icon;

        // Set before Add so the first icon shown already matches the connection state.
        _showingOn = App.VM.IsConnected;

        Add();
        App.VM.StatusChanged += UpdateTooltip;
        App.VM.PropertyChanged += OnViewModelChanged;
        App.VM.HotkeyChanged += UpdateHotkey;
        // _hotkeyRegistered starts false, so this registers the hotkey only when the setting is
        // on.
        UpdateHotkey();
        Current = this;
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Elapsed time and selection changes refresh the tooltip.
        if (e.PropertyName == nameof(MainViewModel.ElapsedText) ||
            e.PropertyName == nameof(MainViewModel.SelectedName))
            UpdateTooltip();
    }

    private IntPtr CurrentIcon => _showingOn ? _icon : _iconOff;

    private NOTIFYICONDATAW NewData() => new()
    {
        cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = IconId,
        szTip = "", szInfo = "", szInfoTitle = "",
    };

    private void Add()
    {
        var d = NewData();
        d.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_SHOWTIP;
        d.uCallbackMessage = CallbackMessage;
        d.hIcon = CurrentIcon;
        d.szTip = _tip = TooltipText();
        // _added takes the NIM_ADD result, so a failed add leaves later updates off until a
        // TaskbarCreated message calls Add again.
        _added = Shell_NotifyIcon(NIM_ADD, ref d);
        // Version 4 puts the event code in the low word of lParam, which WindowProc masks out.
        d.uVersion = NOTIFYICON_VERSION_4;
        Shell_NotifyIcon(NIM_SETVERSION, ref d);
    }

    /// "VelviRix · Connected", then the selected location and elapsed time on a second
    /// line while connected. Capped at 120 UTF-16 units (szTip holds 128).
    private static string TooltipText()
    {
        var vm = App.VM;
        string t = "VelviRix · " + vm.StatusTitle;
        if (vm.IsConnected)
            t += "\n" + vm.SelectedName + (string.IsNullOrEmpty(vm.ElapsedText) ? "" : " · " + vm.ElapsedText);
        // Example: a 130-unit string keeps its first 120 units, and strings of 120 or fewer pass
        // through unchanged.
        return t.Length <= 120 ? t : t[..120];
    }

    private void UpdateTooltip()
    {
        if (!_added) return;
        bool on = App.VM.IsConnected;
        string tip = TooltipText();
        // Skips the Shell call when neither the text nor the icon state changed.
        if (tip == _tip && on == _showingOn) return;
        _tip = tip;
        var d = NewData();
        d.uFlags = NIF_TIP | NIF_SHOWTIP;
        // The icon is sent only when the connection state flipped, so a tooltip-only update keeps
        // the current icon.
        if (on != _showingOn)
        {
            _showingOn = on;
            d.uFlags |= NIF_ICON;
            d.hIcon = CurrentIcon;
        }
        d.szTip = tip;
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    private void UpdateHotkey()
    {
        bool want = App.VM.GlobalHotkey;
        // Acts only when the setting and the registration differ, so repeated events neither
        // register twice nor unregister a hotkey that isn't held.
        if (want == _hotkeyRegistered) return;
        if (want)
        {
            // Registered on the main window, so WM_HOTKEY arrives in WindowProc with HotkeyId in
            // wParam. MOD_NOREPEAT keeps a held key from toggling again and again.
            _hotkeyRegistered = RegisterHotKey(_hwnd, HotkeyId, MOD_ALT | MOD_CONTROL | MOD_NOREPEAT, VK_G);
            // A conflict (another app owns the combination) fails soft: no hotkey, and the
            // setting shows the hint. The rest of the app is unaffected.
            App.VM.HotkeyUnavailable = !_hotkeyRegistered;
        }
        else
        {
            UnregisterHotKey(_hwnd, HotkeyId);
            _hotkeyRegistered = false;
            App.VM.HotkeyUnavailable = false;
        }
    }

    public void ShowBalloon(string title, string text)
    {
        if (!_added) return;
        var d = NewData();
        // Only NIF_INFO is set, so the tooltip and icon stay as they are.
        d.uFlags = NIF_INFO;
        // Truncated to the documented limits: szInfoTitle 64 units, szInfo 256 (same NUL slot).
        d.szInfoTitle = title.Length > 60 ? title.Substring(0, 60) : title;
        d.szInfo = text.Length > 250 ? text.Substring(0, 250) : text;
        d.dwInfoFlags = NIIF_USER | NIIF_LARGE_ICON;
        d.hBalloonIcon = _icon;
        Shell_NotifyIcon(NIM_MODIFY, ref d);
    }

    private IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, nuint id, nuint data)
    {
        if (msg == CallbackMessage)
        {
            switch ((int)(lParam.ToInt64() & 0xFFFF))
            {
                case 0x0202: // WM_LBUTTONUP
                case 0x0400: // NIN_SELECT
                case 0x0400 + 1: // NIN_KEYSELECT
                    _window.ShowAndActivate();
                    break;
                case 0x007B: // WM_CONTEXTMENU
                    ShowMenu();
                    break;
                case 0x0205: // WM_RBUTTONUP: with version 4 the WM_CONTEXTMENU that follows shows the menu
                    break;
            }
            // Events not listed fall through the switch and are still reported as handled.
            return 0;
        }
        if (msg == WM_HOTKEY && wParam.ToInt64() == HotkeyId)
        {
            // The returned task is discarded, so the message loop is not held while the connection
            // changes.
            _ = App.VM.RunSystemCommandAsync(SystemCommand.Toggle);
            return 0;
        }
        // The message ID is registered at run time, so it can't be a switch case. After a Shell
        // restart the icon is added again and _added is set from the new result.
        if (msg == _taskbarCreated)
            Add(); // Shell restarted — put the icon back.
        return DefSubclassProc(hWnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        var vm = App.VM;
        // Only Premium gets the quick location submenu.
        var items = vm.IsPremium ? vm.QuickLocations : (System.Collections.Generic.IReadOnlyList<(string Name, LocationItem Item, bool Selected)>)Array.Empty<(string, LocationItem, bool)>();

        IntPtr menu = CreatePopupMenu();
        IntPtr locMenu = IntPtr.Zero;
        try
        {
            string header = vm.StatusTitle;
            if (vm.IsConnected) header += " · " + vm.SelectedName + (string.IsNullOrEmpty(vm.ElapsedText) ? "" : " · " + vm.ElapsedText);
            AppendMenu(menu, MF_STRING | MF_GRAYED, 0, header);
            AppendMenu(menu, MF_SEPARATOR, 0, null);

            // While busy the entry is also labelled disconnect, matching what the toggle does
            // during a pending connection.
            string verb = vm.IsConnected || vm.IsBusy ? Loc.Get("disconnect") : Loc.Get("connect");
            // Only the connect label carries the selected location name, in parentheses.
            AppendMenu(menu, MF_STRING, CmdToggle, vm.IsConnected || vm.IsBusy ? verb : verb + "  (" + vm.SelectedName + ")");

            if (items.Count > 0)
            {
                locMenu = CreatePopupMenu();
                for (int i = 0; i < items.Count; i++)
                {
                    uint flags = MF_STRING | (items[i].Selected ? MF_CHECKED : 0u);
                    AppendMenu(locMenu, flags, CmdLocationBase + i, items[i].Name);
                }
                // With MF_POPUP the submenu handle takes the place of the command ID.
                AppendMenu(menu, MF_POPUP, locMenu, Loc.Get("locations_title"));
            }

            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, MF_STRING | (vm.AutoConnect ? MF_CHECKED : 0u), CmdAutoConnect, Loc.Get("auto_connect"));
            AppendMenu(menu, MF_STRING | (vm.KillSwitch ? MF_CHECKED : 0u), CmdKillSwitch, Loc.Get("kill_title"));
            AppendMenu(menu, MF_SEPARATOR, 0, null);
            AppendMenu(menu, MF_STRING, CmdOpen, Loc.Get("open_velvirix"));
            AppendMenu(menu, MF_STRING, CmdQuit, Loc.Get("quit_velvirix"));

            GetCursorPos(out var pt);
            SetForegroundWindow(_hwnd); // or the menu never dismisses
            uint align = TPM_RIGHTBUTTON | TPM_RETURNCMD |
                         (Loc.Current.IsRightToLeft ? TPM_LAYOUTRTL : 0);
            // TPM_RETURNCMD makes the call return the chosen ID instead of posting WM_COMMAND. A
            // return of 0 means the menu was dismissed, and neither a case nor the location range
            // matches it.
            int cmd = TrackPopupMenuEx(menu, align, pt.X, pt.Y, _hwnd, IntPtr.Zero);
            PostMessage(_hwnd, 0, IntPtr.Zero, IntPtr.Zero); // documented dismissal nudge

            switch (cmd)
            {
                case CmdOpen:
                    _window.ShowAndActivate();
                    break;
                case CmdToggle:
                    _ = vm.RunSystemCommandAsync(SystemCommand.Toggle);
                    break;
                case CmdAutoConnect:
                    if (!vm.IsPremium) _window.ShowAndActivate(); // the banner needs the window
                    // The property is still flipped for non-Premium users, after the window has
                    // been shown.
                    vm.AutoConnect = !vm.AutoConnect;
                    break;
                case CmdKillSwitch:
                    // Free: the kill switch is a Premium affordance — open the Account page on the
                    // upgrade card, like the auto-connect catch above; never toggle it silently.
                    if (!vm.IsPremium) { _window.ShowAndActivate(); vm.RequestNavigation(AppPage.Account); break; }
                    vm.KillSwitch = !vm.KillSwitch;
                    break;
                case CmdQuit:
                    App.Current.Quit();
                    break;
                default:
                    // Maps the ID back to a list index: with three items, ID 102 selects index 2,
                    // while 103 and above are ignored.
                    if (cmd >= CmdLocationBase && cmd - CmdLocationBase < items.Count)
                        _ = vm.ConnectToAsync(items[cmd - CmdLocationBase].Item, MainViewModel.ConnectOrigin.System);
                    break;
            }
        }
        finally
        {
            DestroyMenu(menu); // destroying the parent recursively destroys the submenu
        }
    }

    public void Dispose()
    {
        // Events are unhooked first, so no late handler sends updates for an icon that is being
        // removed.
        App.VM.StatusChanged -= UpdateTooltip;
        App.VM.PropertyChanged -= OnViewModelChanged;
        App.VM.HotkeyChanged -= UpdateHotkey;
        if (_hotkeyRegistered) UnregisterHotKey(_hwnd, HotkeyId);
        if (_added)
        {
            var d = NewData();
            // NIM_DELETE needs only the window handle and icon ID that NewData fills in.
            Shell_NotifyIcon(NIM_DELETE, ref d);
            _added = false;
        }
        RemoveWindowSubclass(_hwnd, _proc, HotkeyId);
        // After the fallback the grey handle may be the same as the on handle, so it is destroyed
        // only when the two differ. This avoids calling DestroyIcon twice on one handle.
        if (_iconOff != IntPtr.Zero && _iconOff != _icon) DestroyIcon(_iconOff);
        _iconOff = IntPtr.Zero;
        if (_icon != IntPtr.Zero) { DestroyIcon(_icon); _icon = IntPtr.Zero; }
        Current = null;
    }
}
