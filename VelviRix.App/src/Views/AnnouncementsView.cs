/*
 * Shows the shared announcement store as a list of tagged row buttons and swaps to one
 * announcement's detail in the same place. Fill rebuilds the rows from
 * AnnouncementsStore.Shared.Items. Attaching fills the list and opens any announcement the view
 * model asked for. Row clicks and that request both go through Show by id, which fills the detail
 * controls, hides the list, keeps the item in _shown for the action button and marks it read.
 * OnBack clears _shown and refills.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using VelviRix.App.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;

namespace VelviRix.App.Views;

// The Announcements: the list, each row opening the read in place (so no window is opened
// over another) and back returning to the list. A read can carry its own button.
public partial class AnnouncementsView : UserControl
{
    // refill whenever the list loads, the user reads one, or we come back
    void OnStoreChanged() => Dispatcher.UIThread.Post(() =>
    {
        // Posting moves the refill onto the UI thread, whichever thread raised Changed.
        if (!DetailView.IsVisible) Fill(); // never rebuild the one being read
    });

    // the read now shown - its button acts on it; null while the list is up
    Announcement? _shown;

    public MainViewModel VM => App.VM;

    public AnnouncementsView()
    {
        InitializeComponent();
        DataContext = VM;

        // In right-to-left layouts the back arrow points right instead of left.
        if (Loc.Current.IsRightToLeft) BackIcon.Data = Resource("IconChevronRight");

        // Row buttons come from the template, so their Click is caught here as it bubbles up
        // through Rows.
        Rows.AddHandler(Button.ClickEvent, OnRowClick); // the rows' own buttons
        DetachedFromVisualTree += (_, _) => AnnouncementsStore.Shared.Changed -= OnStoreChanged;
        AttachedToVisualTree += (_, _) =>
        {
            AnnouncementsStore.Shared.Changed += OnStoreChanged;
            Fill();
            if (VM.AnnouncementToOpen is { } id)
            {
                // The request is cleared before showing it, so a later attach does not reopen it.
                VM.AnnouncementToOpen = null;
                Show(id);
            }
        };
    }

    static Geometry? Resource(string key) => Icons.Get(key);

    // the newest first, each row bare on the glass, then the empty state
    void Fill()
    {
        var chevron = Resource(Loc.Current.IsRightToLeft ? "IconChevronLeft" : "IconChevronRight");
        Rows.ItemsSource = AnnouncementsStore.Shared.Items
            .Select(i => new AnnouncementRow(i, Resource(AnnouncementLook.IconKey(i)), chevron))
            .ToList();
        EmptyState.IsVisible = Rows.ItemsSource.OfType<AnnouncementRow>().Any() == false;
    }

    // a row's button carries the announcement's id - its tag - so one handler serves the
    // list
    void OnRowClick(object? sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag is an int id are handled; other clicks pass through.
        if (e.Source is Button b && b.Tag is int id)
        {
            e.Handled = true;
            Show(id);
        }
    }

    void Show(int id)
    {
        var item = AnnouncementsStore.Shared.Items.FirstOrDefault(i => i.Id == id);
        // An id no longer in the store leaves the list showing.
        if (item == null) return;

        _shown = item;
        DetailBadge.Background = AnnouncementLook.Soft(item);
        DetailIcon.Data = Resource(AnnouncementLook.IconKey(item));
        DetailIcon.Foreground = AnnouncementLook.Tint(item);
        DetailTitle.Text = item.Title;
        DetailDate.Text = AnnouncementLook.DateText(item);
        DetailText.Text = item.Description;

        // The button appears only when the item has one and a non-empty label.
        var hasButton = item.HasButton && item.ButtonLabel.Length > 0;
        DetailButton.IsVisible = hasButton;
        DetailButtonText.Text = item.ButtonLabel;

        ListView.IsVisible = false;
        DetailView.IsVisible = true;
        DetailView.Offset = new Vector(0, 0);
        // The detail is already visible here, so store changes after this skip the refill until
        // OnBack.
        AnnouncementsStore.Shared.MarkRead(item.Id, false);
    }

    void OnBack(object? sender, RoutedEventArgs e)
    {
        _shown = null;
        DetailView.IsVisible = false;
        ListView.IsVisible = true;
        // Refilling here shows read-state changes that were skipped while the detail was open.
        Fill();
    }

    // the open read's own button
    void OnDetailButton(object? sender, RoutedEventArgs e)
    {
        if (_shown is { } item) VM.PerformAnnouncement(item);
    }
}
