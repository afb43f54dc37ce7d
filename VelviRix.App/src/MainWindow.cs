/*
 * Hosts the shell view, the animated background and one in-window dialog layer, and follows the
 * shared view model's status and message events. Closing only hides the window unless CloseForReal
 * set the flag first, and the first hide ever shows a tray hint. Messages and confirmations both
 * pass through OpenDialog, which holds one pending TaskCompletionSource that the two buttons
 * complete via CloseDialog. Requests made while it is pending are dropped.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using VelviRix.App.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.App.Views;

namespace VelviRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by CloseForReal; OnClosing lets the close go through only when it is true.
    /// </summary>
    private bool _closingForReal;
    /// <summary>
    /// Non-null exactly while a dialog is open, and doubles as the busy flag that makes later
    /// requests return at once.
    /// </summary>
    private TaskCompletionSource<bool>? _dialog;

    public MainWindow()
    {
        InitializeComponent();

        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png");
        if (File.Exists(icon))
        {
            Icon = new WindowIcon(icon);
        }

        Activated += (_, _) => App.VM.OnActivated();

        App.VM.StatusChanged += UpdateTitle;
        App.VM.StatusChanged += UpdateMood;
        App.VM.MessageRequested += (title, text) => _ = ShowMessageAsync(title, text);

        DialogPrimary.Click += (_, _) => CloseDialog(true);
        DialogClose.Click += (_, _) => CloseDialog(false);

        ApplyTheme(MainViewModel.SavedTheme);
        BuildShell();
    }

    public void BuildShell()
    {
        RootPanel.FlowDirection = Loc.FlowDirection;
        ShellHost.Content = new ShellView();
        UpdateTitle();
    }

    public void ApplyTheme(Avalonia.Styling.ThemeVariant theme)
    {
        if (Application.Current is not null)
        {
            Application.Current.RequestedThemeVariant = theme;
        }
    }

    private void UpdateMood()
    {
        // Busy outranks connection state, so a connected but busy view model shows Working.
        Aurora.Mood = App.VM.IsBusy ? Mood.Working : App.VM.IsConnected ? Mood.Protected : Mood.Idle;
    }

    private void UpdateTitle()
    {
        Title = App.VM.IsConnected ? "VelviRix VPN · " + Loc.Get("status_connected") : "VelviRix VPN";
    }

    public void ShowAndActivate()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Show();
        Activate();
    }

    public bool IsVisibleOnScreen => IsVisible && WindowState != WindowState.Minimized;

    public void CloseForReal()
    {
        _closingForReal = true;
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closingForReal)
        {
            return;
        }

        // Cancelling turns the close button into hide-to-tray; the process keeps running because
        // Program starts the lifetime with explicit shutdown.
        e.Cancel = true;
        Hide();

        // The flag is saved before the hint is shown, so the hint appears at most once, even when
        // no tray exists to show it.
        if (!AppSettings.GetBool("closedToTrayHintShown"))
        {
            AppSettings.Set("closedToTrayHintShown", true);
            Tray.Current?.ShowHint(Loc.Get("close_to_tray_title"), Loc.Get("close_to_tray_desc"));
        }
    }

    public async Task ShowMessageAsync(string title, string text)
    {
        // One dialog at a time. A stacking second dialog against a single
        // pending task would be a latent deadlock if anything ever awaited
        // one while presenting another.
        if (_dialog is not null)
        {
            return;
        }
        await OpenDialog(title, text, null, Loc.Get("ok"));
    }

    public async Task<bool> ConfirmAsync(string title, string text, string confirm, bool destructive = false)
    {
        if (_dialog is not null)
        {
            return false;
        }
        return await OpenDialog(title, text, confirm, Loc.Get("close"), destructive);
    }

    private Task<bool> OpenDialog(string title, string text, string? primary, string close, bool destructive = false)
    {
        _dialog = new TaskCompletionSource<bool>();

        DialogTitle.Text = title;
        DialogText.Text = text;

        DialogPrimary.IsVisible = primary is not null;
        DialogPrimary.Content = primary;
        // Destructive actions drop the accent style and use the theme's danger colour; other
        // actions clear any colour left over from an earlier destructive dialog.
        DialogPrimary.Classes.Set("accent", !destructive);
        if (destructive)
        {
            DialogPrimary.Foreground = Paint.Brush(Paint.Danger(Paint.IsDark(this)));
        }
        else
        {
            DialogPrimary.ClearValue(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
        }

        DialogClose.Content = close;

        DialogLayer.IsVisible = true;
        // A request can arrive while the window is hidden in the tray, so the window is brought
        // back to show the dialog.
        if (!IsVisible)
        {
            ShowAndActivate();
        }
        (destructive || primary is null ? DialogClose : DialogPrimary).Focus();
        return _dialog.Task;
    }

    private void CloseDialog(bool result)
    {
        DialogLayer.IsVisible = false;
        // The field is cleared before the task completes, so code resuming from the await can open
        // a new dialog straight away.
        var dialog = _dialog;
        _dialog = null;
        dialog?.TrySetResult(result);
    }
}
