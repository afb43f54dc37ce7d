/*
 * Backs the settings page: the constructor shows the saved theme and language while a loading flag
 * keeps their change handlers from writing them back. A theme pick stores the item's tag and has
 * the main window reapply the theme. A language pick switches the locale, then rebuilds the shell,
 * refreshes view-model texts and navigates back here, so the page is recreated. Other handlers
 * copy a button's tag to the clipboard, create desktop shortcuts, or open external pages.
 */
using VelviRix.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace VelviRix.App.Views;

public sealed partial class SettingsPage : Page
{
    public MainViewModel VM => App.VM;
    /// <summary>
    /// Setting SelectedIndex and SelectedItem in the constructor raises SelectionChanged, so the
    /// handlers return early until this is cleared.
    /// </summary>
    private bool _loading = true;

    public SettingsPage()
    {
        InitializeComponent();

        // Выбираем текущие значения визуально; само применение темы делает MainWindow.
        var mode = Core.AppSettings.GetString("appearanceMode") ?? "system";
        // A missing or unknown value falls to index 0, the "system" item, following the item order
        // in markup.
        ThemeBox.SelectedIndex = mode switch { "light" => 1, "dark" => 2, _ => 0 };

        foreach (var lang in Core.Loc.Languages) LanguageBox.Items.Add(lang);
        LanguageBox.SelectedItem = Core.Loc.Current;

        _loading = false;
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || ThemeBox.SelectedItem is not ComboBoxItem item || item.Tag is not string mode) return;
        Core.AppSettings.Set("appearanceMode", mode);
        App.MainWindow?.ApplyTheme(MainViewModel.SavedTheme);
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking the language already in use changes nothing.
        if (_loading || LanguageBox.SelectedItem is not Core.AppLanguage lang || lang == Core.Loc.Current) return;
        Core.Loc.Change(lang);
        // Перезапрашиваем навигацию на страницу «Настройки»: текущая страница пересоздастся на новом языке.
        var window = App.MainWindow;
        // Deferred to the dispatcher so the shell rebuild, which replaces this page, runs after
        // this handler has returned.
        DispatcherQueue.TryEnqueue(() =>
        {
            window?.BuildShell();
            VM.RefreshTexts();
            VM.RequestNavigation(AppPage.Settings);
        });
    }

    private void OnCopyShortcut(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string shortcut }) return;
        var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
        data.SetText(shortcut);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        // The glyph changes for 1.5 seconds as feedback, then a one-shot timer restores the glyph
        // set in markup.
        if (sender is Button { Content: FontIcon icon })
        {
            icon.Glyph = "\uE73E";
            var timer = DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(1.5);
            timer.IsRepeating = false;
            timer.Tick += (_, _) => icon.Glyph = "\uE8C8";
            timer.Start();
        }
    }

    private async void OnCreateDesktopShortcuts(object sender, RoutedEventArgs e)
    {
        var created = Core.DesktopShortcuts.Create();
        // Without a main window, the shortcuts are still created but no result is shown.
        if (App.MainWindow is { } window)
            await window.ShowMessageAsync(Core.Loc.Get(created ? "shortcuts_created_title" : "shortcuts_failed_title"),
                Core.Loc.Get(created ? "shortcuts_created_desc" : "shortcuts_failed_desc"));
    }

    private void OnDownload(object sender, RoutedEventArgs e) => Core.Links.Open("https://velvirix.example/download/");
    private void OnWebsite(object sender, RoutedEventArgs e) => Core.Links.Open("https://velvirix.example/");
    private void OnSupport(object sender, RoutedEventArgs e) => Core.Links.Open("https://t.me/example_support");
    private void OnPrivacy(object sender, RoutedEventArgs e) => Core.Links.Open("https://velvirix.example/privacy/");
    private void OnTerms(object sender, RoutedEventArgs e) => Core.Links.Open("https://velvirix.example/terms-of-use/");
}
