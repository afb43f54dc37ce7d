/*
 * Shows the shared store's announcements as a list of rows and, when one is chosen, swaps the list
 * for a detail pane of that item. Fill rebuilds the rows from the store's items on navigation,
 * after leaving the detail pane, and on store changes while the list is visible. Show fills the
 * detail pane, scrolls it to the top and marks the item read. Each row also listens to the store
 * and updates its own unread state on the UI thread. The page keeps the item it is showing so the
 * detail's action button can act on it.
 */
using System.ComponentModel;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Text;

namespace VelviRix.App.Views;

public sealed partial class AnnouncementsPage : Page
{
    public MainViewModel VM => App.VM;

    Announcement? _shown;

    public AnnouncementsPage()
    {
        InitializeComponent();
        if (Loc.Current.IsRightToLeft) BackGlyph.Glyph = "\uE72A";

        // Refresh live when the store changes.
        AnnouncementsStore.Shared.Changed += OnStoreChanged;
        // Unsubscribing on unload stops the shared store from calling into a page that has gone,
        // and from keeping its rows alive.
        Unloaded += (_, _) =>
        {
            AnnouncementsStore.Shared.Changed -= OnStoreChanged;
            (Rows.ItemsSource as List<AnnouncementRow>)?.ForEach(r => r.Release());
        };
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Fill();

        // One was asked for: go straight to it.
        if (VM.AnnouncementToOpen is { } id)
        {
            // The request is cleared before Show, so a later visit to this page does not reopen
            // the same item.
            VM.AnnouncementToOpen = null;
            Show(id);
        }
    }

    /// <summary>
    /// The work is queued onto the page's dispatcher. While the detail pane is up, the list is left
    /// alone and is rebuilt on back instead.
    /// </summary>
    void OnStoreChanged() => DispatcherQueue.TryEnqueue(() =>
    {
        if (DetailView.Visibility != Visibility.Visible) Fill();
    });

    void Fill()
    {
        // Rows are rebuilt in full each time, and the old ones stop listening to the store. When the
        // store is empty, the empty state is shown in their place.
        (Rows.ItemsSource as List<AnnouncementRow>)?.ForEach(r => r.Release());
        var rows = AnnouncementsStore.Shared.Items.Select(i => new AnnouncementRow(i)).ToList();
        Rows.ItemsSource = rows;
        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnRowClick(object sender, RoutedEventArgs e)
    {
        // Tag holds the row's Id, bound in the row template.
        if (sender is Button { Tag: int id }) Show(id);
    }

    void Show(int id)
    {
        var item = AnnouncementsStore.Shared.Items.FirstOrDefault(i => i.Id == id);
        // An id that is not in the store leaves the current view unchanged.
        if (item is null) return;
        _shown = item;

        DetailBadge.Background = AnnouncementLook.Soft(item);
        DetailIcon.Glyph = AnnouncementLook.Glyph(item);
        DetailIcon.Foreground = AnnouncementLook.Tint(item);

        DetailTitle.Text = item.Title;
        DetailDate.Text = AnnouncementLook.DateText(item);
        DetailText.Text = item.Description;

        // When the item's button flag is set but its label is empty, the button stays hidden.
        bool hasButton = item.HasButton && item.ButtonLabel.Length > 0;
        DetailButton.Visibility = hasButton ? Visibility.Visible : Visibility.Collapsed;
        DetailButtonText.Text = item.ButtonLabel;

        ListView.Visibility = Visibility.Collapsed;
        DetailView.Visibility = Visibility.Visible;
        // The vertical offset is reset to the top so the scroll position from an earlier long item
        // does not carry over.
        DetailView.ChangeView(null, 0, null, disableAnimation: true);

        AnnouncementsStore.Shared.MarkRead(item.Id, false);
    }

    void OnBack(object sender, RoutedEventArgs e)
    {
        _shown = null;
        DetailView.Visibility = Visibility.Collapsed;
        ListView.Visibility = Visibility.Visible;
        // Rebuilding here picks up reads and new arrivals that were skipped while the detail pane
        // was visible.
        Fill();
    }

    // The detail's own action button, for the item on screen.
    void OnDetailButton(object sender, RoutedEventArgs e)
    {
        // _shown is cleared on back, so a click after that does nothing.
        if (_shown is { } item) VM.PerformAnnouncement(item);
    }
}

/// <summary>One announcement as a list row: title, date and the unread dot.</summary>
sealed class AnnouncementRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Display values are copied once. Only Unread changes afterwards.
    /// </summary>
    public AnnouncementRow(Announcement item)
    {
        Id = item.Id;
        Title = item.Title;
        DateText = AnnouncementLook.DateText(item);
        Unread = !item.IsRead;
        Glyph = AnnouncementLook.Glyph(item);
        Tint = AnnouncementLook.Tint(item);
        TintSoft = AnnouncementLook.Soft(item);

        // Each row subscribes itself, so its read state can change without the list being rebuilt;
        // the page releases it when the list is rebuilt or unloaded.
        AnnouncementsStore.Shared.Changed += Refresh;
    }

    /// <summary>Re-reads this row's read state from the store.</summary>
    void Refresh()
    {
        // With no window content there is no dispatcher to queue onto, so the refresh is dropped.
        if (App.MainWindow?.Content is not { } page) return;
        page.DispatcherQueue.TryEnqueue(() =>
        {
            var item = AnnouncementsStore.Shared.Items.FirstOrDefault(i => i.Id == Id);
            // An item that has left the store keeps its last read state.
            if (item is not null) Unread = !item.IsRead;
        });
    }
    public void Release() => AnnouncementsStore.Shared.Changed -= Refresh;

    public int Id { get; }
    public string Title { get; }
    public string DateText { get; }
    public string Glyph { get; }
    public Brush? Tint { get; }
    public Brush? TintSoft { get; }
    public FontWeight TitleWeight => Unread ? FontWeights.SemiBold : FontWeights.Normal;
    public Visibility UnreadVisibility => Unread ? Visibility.Visible : Visibility.Collapsed;

    bool _unread;
    public bool Unread
    {
        get => _unread;
        set
        {
            // The setter also raises changes for TitleWeight and UnreadVisibility, because the
            // template binds to those rather than to Unread.
            _unread = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Unread)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleWeight)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnreadVisibility)));
        }
    }
}
