/*
 * The Settings page as App joins it: theme and language change the window at once and are what
 * the next start reads; launch at login writes and removes the autostart entry; desktop shortcuts
 * are written; notifications and the automatic speed test persist. Then the rules under them:
 * the settings file, Loc's placeholders and English fallback, RemoteConfig's version rules.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.App.Views;
using Xunit;

namespace VelviRix.App.Tests;

/// <summary>
/// Shares the "shell" collection because these tests use the same App.VM, main window and settings
/// file as the shell tests.
/// </summary>
[Collection("shell")]
public class SettingsTests
{
    /// <summary>
    /// Navigates the shared view model and fails unless the page the shell now shows is the
    /// Settings view.
    /// </summary>
    private static SettingsView OpenSettings()
    {
        App.VM.RequestNavigation(AppPage.Settings);
        return Assert.IsType<SettingsView>(Ui.Page);
    }

    [AvaloniaFact]
    public void Theme_changes_the_window_at_once_and_is_read_at_the_next_start()
    {
        var themes = Ui.Find<ComboBox>(OpenSettings(), "ThemeBox");
        try
        {
            // Index 2 gives Dark, and the window picks it up at once without a restart.
            themes.SelectedIndex = 2;
            Assert.Equal(ThemeVariant.Dark, App.MainWindow!.ActualThemeVariant);

            // Resetting the application's theme before building a new MainWindow shows that the
            // window's constructor applies the saved choice.
            Application.Current!.RequestedThemeVariant = ThemeVariant.Default;
            _ = new MainWindow();
            Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
        }
        finally
        {
            // Going back to index 0 also saves "system", as the checks after the finally show, so
            // later tests start from the default theme.
            themes.SelectedIndex = 0;
        }
        Assert.Equal("system", AppSettings.GetString("appearanceMode"));
        Assert.Equal(ThemeVariant.Default, MainViewModel.SavedTheme);
    }

    [AvaloniaFact]
    public async Task Language_changes_the_window_at_once_and_is_read_at_the_next_start()
    {
        var languages = Ui.Find<ComboBox>(OpenSettings(), "LanguageBox");
        // Persian is right-to-left, so the root panel's FlowDirection shows whether the language
        // took effect.
        var persian = Loc.Languages.First(l => l.Code == "fa");
        try
        {
            languages.SelectedItem = persian;
            var root = App.MainWindow!.FindControl<Panel>("RootPanel")!;
            // The change lands asynchronously because the shell is rebuilt, so the test waits for
            // it.
            await Ui.Until(() => root.FlowDirection == FlowDirection.RightToLeft);
            // The shell is rebuilt and comes back to Settings.
            Assert.IsType<SettingsView>(Ui.Page);

            // Loading again reads the saved choice, as the next start would; Assert.Same shows it
            // returns the same Languages entry.
            Loc.Load();
            Assert.Same(persian, Loc.Current);
        }
        finally
        {
            // The first language is the one whose strings match the English table, as the Deutsch
            // test confirms.
            Loc.Change(Loc.Languages[0]);
        }
    }

    [AvaloniaFact]
    public void Launch_at_login_writes_and_removes_the_autostart_entry()
    {
        var entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "autostart", "velvirix.desktop");

        // Turning it on writes an entry whose Exec line is the launch command followed by --tray;
        // turning it off deletes the file.
        App.VM.LaunchAtLogin = true;
        Assert.True(App.VM.LaunchAtLogin);
        Assert.Contains($"Exec={StartupManager.LaunchCommand} --tray", File.ReadAllText(entry));

        App.VM.LaunchAtLogin = false;
        Assert.False(App.VM.LaunchAtLogin);
        Assert.False(File.Exists(entry));
    }

    [AvaloniaFact]
    public async Task Desktop_shortcuts_are_written_and_reported()
    {
        // The button is found by its localised label, so this relies on the current language being
        // the one Loc.Get reads.
        var create = OpenSettings().GetLogicalDescendants().OfType<Button>()
            .First(b => Equals(b.Content, Loc.Get("shortcuts_create_desktop")));
        Ui.Click(create);

        var desktop = Path.Combine(TestApp.Home, "Desktop");
        Assert.Contains("Exec=" + StartupManager.LaunchCommand + " --connect",
            File.ReadAllText(Path.Combine(desktop, "velvirix-connect.desktop")));
        Assert.Contains("Exec=" + StartupManager.LaunchCommand + " --disconnect",
            File.ReadAllText(Path.Combine(desktop, "velvirix-disconnect.desktop")));
        // The confirmation dialog appears asynchronously, after the files have been written.
        await Ui.Until(() => App.MainWindow!.FindControl<Grid>("DialogLayer")!.IsVisible);
        Assert.Equal(Loc.Get("shortcuts_created_title"), App.MainWindow!.FindControl<TextBlock>("DialogTitle")!.Text);
    }

    [AvaloniaFact]
    public void Notifications_and_auto_speed_test_persist()
    {
        try
        {
            App.VM.NotificationsEnabled = false;
            App.VM.AutoSpeedTest = false;

            // A new view model reads the saved values, as a fresh start would.
            var next = new MainViewModel(UiDispatcher.Shared);
            Assert.False(next.NotificationsEnabled);
            Assert.False(next.AutoSpeedTest);
        }
        finally
        {
            // The defaults are restored in finally; the last assertion shows that restoring them
            // is persisted too.
            App.VM.NotificationsEnabled = true;
            App.VM.AutoSpeedTest = true;
        }
        Assert.True(new MainViewModel(UiDispatcher.Shared).AutoSpeedTest);
    }

    [Fact]
    public void Settings_round_trip_through_the_file()
    {
        AppSettings.Set("test.text", "déjà vu");
        AppSettings.Set("test.flag", true);
        AppSettings.Set("test.count", 41);
        Assert.Equal("déjà vu", AppSettings.GetString("test.text"));
        Assert.True(AppSettings.GetBool("test.flag"));
        Assert.Equal(41, AppSettings.GetInt("test.count"));

        // A value of another type, or none, gives the default.
        Assert.Null(AppSettings.GetString("test.flag"));
        Assert.Equal(7, AppSettings.GetInt("test.text", 7));
        Assert.True(AppSettings.GetBool("test.missing", true));

        // Once the key is removed, GetInt falls back to its default of 0.
        AppSettings.Remove("test.count");
        Assert.Equal(0, AppSettings.GetInt("test.count"));
        // Reading the file directly shows that each change is written to settings.json at once,
        // under its flat key, and that removing a key drops it.
        var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.Directory, "settings.json")));
        Assert.Equal("déjà vu", file.RootElement.GetProperty("test.text").GetString());
        Assert.False(file.RootElement.TryGetProperty("test.count", out _));
    }

    [Fact]
    public void A_damaged_settings_file_reads_as_empty_and_the_next_write_repairs_it()
    {
        var path = Path.Combine(AppSettings.Directory, "settings.json");
        // "{}" stands in when there is no file yet, so the restore always leaves valid JSON
        // behind.
        var before = File.Exists(path) ? File.ReadAllText(path) : "{}";
        try
        {
            // Truncated JSON reads as empty settings, so GetBool returns false; the next Set
            // rewrites the whole file as valid JSON.
            File.WriteAllText(path, "{\"test.flag\": tr");
            Assert.False(AppSettings.GetBool("test.flag"));
            AppSettings.Set("test.flag", true);
            Assert.True(AppSettings.GetBool("test.flag"));
        }
        finally
        {
            File.WriteAllText(path, before);
        }
    }

    [Fact]
    public void Loc_fills_placeholders_and_shows_an_unknown_key_as_itself()
    {
        // Numbered placeholders pick their argument; unnumbered ones count from the first on their own.
        Assert.Equal("b a 50% a", Loc.Format("%2$@ %1$@ 50%% %lld", "a", "b", 3));
        // With no arguments, %3$@ and %d become empty text, while %x is not a placeholder and
        // stays as it is.
        Assert.Equal("[] 100%x", Loc.Format("[%3$@] 100%x%d"));
        Assert.Equal("no_such_key", Loc.Get("no_such_key"));
        Assert.Equal("en", Loc.Resolve("xx").Code);
    }

    [Fact]
    public void Deutsch_reads_its_own_table_and_English_comes_back()
    {
        // Reads a key straight from a copied string file, without going through Loc.
        string Table(string code, string key) => JsonDocument.Parse(File.ReadAllText(
            Path.Combine(AppContext.BaseDirectory, "Assets", "Strings", code + ".json"))).RootElement.GetProperty(key).GetString()!;
        try
        {
            // "DE" resolves to de despite the case. The NotEqual check makes sure the match
            // doesn't come from falling back to English.
            Loc.Change(Loc.Resolve("DE"));
            Assert.Equal(Table("de", "connect"), Loc.Get("connect"));
            Assert.NotEqual(Table("en", "connect"), Loc.Get("connect"));
        }
        finally
        {
            Loc.Change(Loc.Languages[0]);
        }
        Assert.Equal(Table("en", "connect"), Loc.Get("connect"));
    }

    /// <summary>
    /// Parts compare as numbers, not text: 2.0.10 is newer than 2.0.9, 1.2 is not newer than 1.2.0,
    /// 3-beta is newer than 2.9.9, and rc1 is not newer than 0.
    /// </summary>
    [Theory]
    [InlineData("2.0.10", "2.0.9", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("3-beta", "2.9.9", true)]
    [InlineData("1.0.0", "1.0.1", false)]
    [InlineData("rc1", "0", false)]
    public void Versions_compare_part_by_part(string left, string right, bool newer) =>
        Assert.Equal(newer, RemoteConfig.IsNewer(left, right));

    [Fact]
    public void An_update_is_required_only_when_forced_for_a_newer_version()
    {
        // Putting 9 in front makes the first part larger; for example, 1.0.0 would become 91.0.0.
        var newer = "9" + AppInfo.Version;
        Assert.True(new RemoteConfig { ForceUpdate = "true", AppVersion = newer }.RequiresUpdate);
        Assert.False(new RemoteConfig { ForceUpdate = "true", AppVersion = AppInfo.Version }.RequiresUpdate);
        // ForceUpdate must be exactly "true"; "TRUE" does not force an update.
        Assert.False(new RemoteConfig { ForceUpdate = "TRUE", AppVersion = newer }.RequiresUpdate);
        // HasNewerVersion depends only on the version, whatever ForceUpdate holds.
        Assert.True(new RemoteConfig { ForceUpdate = "no", AppVersion = newer }.HasNewerVersion);
    }
}
