/*
 * Backs the settings page: most toggles bind two-way to the shared view model, while theme,
 * language, copy buttons, desktop shortcuts and links are handled here. The constructor restores
 * the saved theme and current language before subscribing to their change events. A theme change
 * is saved and applied at once. A language change rebuilds the window shell, refreshes texts and
 * returns to Settings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using VelviRix.App.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
namespace VelviRix.App.Views;
public partial class SettingsView : UserControl
{
    public MainViewModel VM => App.VM;
    /// <summary>
    /// Stays true until the constructor has set the initial selections, so the change handlers
    /// ignore that setup.
    /// </summary>
    private bool _loading = true;
    public SettingsView()
    {
        InitializeComponent();
        DataContext = VM;
        // Maps the saved mode onto the order of the ComboBox items in the markup: "light" gives 1,
        // "dark" gives 2, and a missing or unknown value gives 0 (system).
        ThemeBox.SelectedIndex = (AppSettings.GetString("appearanceMode") ?? "system") switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0,
        };
        ThemeBox.SelectionChanged += (_, _) => OnThemeChanged();
        LanguageBox.ItemsSource = Loc.Languages;
        LanguageBox.SelectedItem = Loc.Current;
        LanguageBox.SelectionChanged += (_, _) => OnLanguageChanged();
        _loading = false;
    }
    private void OnThemeChanged()
    {
        // The item's Tag holds the mode string that gets stored.
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        AppSettings.Set("appearanceMode", tag);
        App.MainWindow?.ApplyTheme(MainViewModel.SavedTheme);
    }
    private void OnLanguageChanged()
    {
        if (_loading || LanguageBox.SelectedItem is not AppLanguage lang
            || lang == Loc.Current) return;
        Loc.Change(lang);
        var window = App.MainWindow;
        // The window is captured first; the rebuild, text refresh and return to Settings run later
        // on the UI thread, after this handler returns.
        Dispatcher.UIThread.Post(() =>
        {
            window?.BuildShell();
            VM.RefreshTexts();
            VM.RequestNavigation(AppPage.Settings);
        });
    }
    private async void OnCopyCommand(object? sender, RoutedEventArgs e)
    {
        // The Tag on each copy button holds the exact command text to copy.
        if (sender is not Button btn || btn.Tag is not string text) return;
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.Clipboard is { } clipboard) await clipboard.SetTextAsync(text);
        // The icon shows a check for 1.5 seconds, then reverts to the copy icon.
        if (btn.Content is Avalonia.Controls.PathIcon icon)
        {
            icon.Data = Icons.Get("IconCheck");
            await System.Threading.Tasks.Task.Delay(1500);
            icon.Data = Icons.Get("IconCopy");
        }
    }
    private async void OnCreateDesktopShortcuts(object? sender, RoutedEventArgs e)
    {
        // The success flag picks both the title key and the description key; no message is shown
        // without a main window.
        var ok = DesktopShortcuts.Create();
        var window = App.MainWindow;
        if (window is not null)
            await window.ShowMessageAsync(Loc.Get(ok ? "shortcuts_created_title" : "shortcuts_failed_title"),
                Loc.Get(ok ? "shortcuts_created_desc_linux" : "shortcuts_failed_desc"));
    }
    private void OnDownload(object? sender, RoutedEventArgs e) => Links.Open("https://www.product-site.example/download/");
    private void OnWebsite(object? sender, RoutedEventArgs e) => Links.Open("https://www.product-site.example/");
    private void OnSupport(object? sender, RoutedEventArgs e) => Links.Open("https://t.me/helpdesk_example");
    private void OnPrivacy(object? sender, RoutedEventArgs e) => Links.Open("https://www.product-site.example/privacy/");
    private void OnTerms(object? sender, RoutedEventArgs e) => Links.Open("https://www.product-site.example/terms-of-use/");
}
