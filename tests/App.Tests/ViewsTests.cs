/*
 * The views as App joins them: Home builds its tree in code and follows the view model, the
 * Account page turns a malformed code away before any request, and Announcements opens an item
 * in detail and comes back with it read. Then the rule the strings rest on: every key the app
 * asks Loc for has English text, since an unknown key shows as itself.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using VelviRix.App.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.App.Views;
using VelviRix.Shared;
using Xunit;

namespace VelviRix.App.Tests;

[Collection("shell")]
public class ViewsTests
{
    [AvaloniaFact]
    public async Task Home_builds_its_tree_and_follows_the_view_model()
    {
        // The daemon tests' tunnels come and go on the same socket; this one stays down.
        using var daemon = new FakeDaemon();
        await Ui.Until(() => App.VM.State == TunnelState.Disconnected && !App.VM.IsBusy);
        var home = Assert.IsType<HomeView>(Ui.Page);
        Assert.Equal(App.VM.ConnectButtonText, Ui.Find<TextBlock>(home, "CapsuleText").Text);
        Assert.Equal(GlobePhase.Off, Ui.Find<GlobeView>(home, "Globe").Phase);
        Assert.Contains(home.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == Loc.Get("current_location"));

        App.VM.ConnectError = "no route";
        var error = home.GetLogicalDescendants().OfType<Border>().First(b => b.Classes.Contains("error"));
        Assert.True(error.IsVisible);
        Assert.Contains(error.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "no route");

        // Without premium the power capsule clears the error and asks for a licence.
        Ui.Click(Ui.Find<Button>(home, "Capsule"));
        await Ui.Until(() => Ui.Page is AccountView);
        Assert.False(error.IsVisible);
        var notice = ((AccountView)Ui.Page!).GetLogicalDescendants().OfType<TextBlock>()
            .Single(t => t.Text == Loc.Get("connect_requires_premium_linux"));
        Assert.True(notice.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Account_turns_a_malformed_code_away_before_any_request()
    {
        App.VM.RequestNavigation(AppPage.Account);
        var account = Assert.IsType<AccountView>(Ui.Page);
        var requested = false;
        // IsActivating goes up just before the request is sent.
        App.VM.PropertyChanged += (_, e) => requested |= e.PropertyName == nameof(MainViewModel.IsActivating);

        Ui.Find<TextBox>(account, "CodeBox").Text = "abcd-1234";
        Ui.Click(Ui.Find<Button>(account, "ActivateButton"));
        var error = Ui.Find<TextBlock>(account, "ActivateError");
        await Ui.Until(() => error.IsVisible);

        Assert.Equal(Loc.Get("activate_invalid"), error.Text);
        Assert.False(requested);
        Assert.True(App.VM.IsNotPremium);
    }

    [AvaloniaFact]
    public async Task Announcements_open_an_item_in_detail_and_come_back_with_it_read()
    {
        // The stand-in's notices arrive once the launch reaches Ready.
        await Ui.Until(() => AnnouncementsStore.Shared.Items.Any(i => i.Id != 1 && !i.Read), 30);
        var item = AnnouncementsStore.Shared.Items.First(i => i.Id != 1 && !i.Read);
        App.VM.OpenAnnouncements();
        var view = Assert.IsType<AnnouncementsView>(Ui.Page);
        var rows = Ui.Find<ItemsControl>(view, "Rows");
        App.MainWindow!.UpdateLayout();

        Ui.Click(rows.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, item.Id)));
        var detail = Ui.Find<ScrollViewer>(view, "DetailView");
        Assert.True(detail.IsVisible);
        Assert.Equal(item.Title, Ui.Find<TextBlock>(view, "DetailTitle").Text);
        Assert.Equal(AnnouncementLook.DateText(item), Ui.Find<TextBlock>(view, "DetailDate").Text);
        Assert.True(AnnouncementsStore.Shared.Items.Single(i => i.Id == item.Id).Read);

        Ui.Click(detail.GetLogicalDescendants().OfType<Button>().First());
        Assert.True(Ui.Find<ScrollViewer>(view, "ListView").IsVisible);
        Assert.False(rows.ItemsSource!.Cast<AnnouncementRow>().Single(r => r.Id == item.Id).Unread);

        // Taken off the screen and put back, the list still follows the store.
        var host = Ui.Find<TransitioningContentControl>(Ui.Shell, "PageHost");
        host.Content = null;
        await Ui.Until(() => view.GetVisualRoot() is null);
        host.Content = view;
        await Ui.Until(() => view.GetVisualRoot() is not null);
        var shown = rows.ItemsSource;
        AnnouncementsStore.Shared.MarkRead(item.Id);
        await Ui.Until(() => rows.ItemsSource != shown);
    }

    [Fact]
    public void Every_key_the_app_asks_for_has_english_text()
    {
        var english = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Strings", "en.json")))!;
        // The WinUI version's files are not built; the rest is read for the places a key is given.
        var winUi = new Regex(@"(Page\.xaml\.cs|ShellPage\.cs|TrayIcon\.cs)$|/(WinRT|Microsoft|VelviRix_App_XamlTypeInfo)/");
        var asks = new Regex(@"Loc\.(Get|Format)\(|Localize\(|Metric\(view|Feature\(view|SetConnectStep\(|""connect_step_");
        var literal = new Regex(@"""([a-z][a-z0-9_]*[a-z0-9](?: %[\w@$.]+)*)""");
        var markup = new Regex(@"L Key=([\w %@$]+)\}");

        // RemainingTime builds its keys from the unit and the plural form.
        var asked = new HashSet<string>(from unit in new[] { "day", "hour", "minute" }
                                         from form in new[] { "one", "other" }
                                         select $"dur_{unit}_{form} %lld");
        var src = Path.Combine(Provider.Root, "VelviRix.App", "src");
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories)
                     .Where(f => (f.EndsWith(".cs") || f.EndsWith(".axaml")) && !winUi.IsMatch(f)))
        {
            foreach (var line in File.ReadLines(file))
            {
                asked.UnionWith(markup.Matches(line).Select(m => m.Groups[1].Value));
                if (asks.Match(line) is { Success: true } at)
                    asked.UnionWith(literal.Matches(line[at.Index..]).Select(m => m.Groups[1].Value));
            }
        }

        Assert.True(asked.Count > 100);
        Assert.DoesNotContain(asked, k => string.IsNullOrWhiteSpace(english.GetValueOrDefault(k)));
    }
}
