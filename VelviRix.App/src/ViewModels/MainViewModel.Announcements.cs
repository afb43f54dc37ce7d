/*
 * Exposes announcements from the shared store, including the enabled flag, unread count and badge
 * and the pinned item, and carries out their actions. The store's Changed event is hooked the
 * first time AnnouncementsEnabled or PinnedAnnouncement is read. After that, every announcement
 * property is raised again on the UI thread. An action opens an http or https link, navigates to a
 * page or opens a fixed external page. The pinned item is marked read before it is acted on.
 */
namespace VelviRix.App.ViewModels;

using VelviRix.App.Core;
using VelviRix.Shared;

public sealed partial class MainViewModel
{
    private readonly UiDispatcher _dispatcher;
    private readonly UiTimer _statusTimer;
    private readonly UiTimer _retryTimer;
    private readonly UiTimer _licenseTimer;

    private AppPhase _phase;

    private bool _announcementsHooked;

    public bool AnnouncementsEnabled
    {
        get { HookAnnouncements(); return AnnouncementsStore.Shared.Enabled; }
    }

    public int UnreadAnnouncements => AnnouncementsStore.Shared.UnreadCount;

    public bool HasUnreadAnnouncements => UnreadAnnouncements > 0;

    /// <summary>
    /// Counts over nine show as "9+".
    /// </summary>
    public string UnreadBadgeText => UnreadAnnouncements > 9 ? "9+" : UnreadAnnouncements.ToString();

    public Announcement PinnedAnnouncement
    {
        get { HookAnnouncements(); return AnnouncementsStore.Shared.Pinned; }
    }

    public bool HasPinnedAnnouncement => PinnedAnnouncement != null;
    public string PinnedTitle => PinnedAnnouncement?.Title ?? "";
    public string PinnedButtonText => PinnedAnnouncement?.ButtonLabel is { Length: > 0 } b ? b : Loc.Get("announcement_open");

    /// <summary>
    /// Set just before navigating to Announcements; null when no particular item was asked for.
    /// </summary>
    public int? AnnouncementToOpen { get; set; }

    private void HookAnnouncements()
    {
        // The flag keeps a single subscription however often the getters run.
        if (_announcementsHooked) return;
        _announcementsHooked = true;
        AnnouncementsStore.Shared.Changed += () => _dispatcher.TryEnqueue(() =>
            RaiseMany(nameof(AnnouncementsEnabled), nameof(UnreadAnnouncements),
                nameof(HasUnreadAnnouncements), nameof(UnreadBadgeText), nameof(PinnedAnnouncement),
                nameof(HasPinnedAnnouncement), nameof(PinnedTitle), nameof(PinnedButtonText)));
    }

    public void OpenAnnouncements(int? id = null)
    {
        AnnouncementToOpen = id;
        NavigationRequested?.Invoke(AppPage.Announcements);
    }

    public void PerformAnnouncement(Announcement item)
    {
        switch (item.ActionType)
        {
            case Announcement.ActionKind.Link:
                // Only absolute http or https URLs are opened; any other link is ignored.
                if (Uri.TryCreate(item.Url, UriKind.Absolute, out var uri) &&
                    uri.Scheme is "http" or "https")
                    Links.Open(item.Url);
                break;

            case Announcement.ActionKind.InApp:
                switch (AnnouncementsStore.DestinationFor(item))
                {
                    case AnnouncementDestination.Settings:
                        NavigationRequested?.Invoke(AppPage.Settings);
                        break;
                    case AnnouncementDestination.Premium:
                        NavigationRequested?.Invoke(AppPage.Account);
                        break;
                    case AnnouncementDestination.About:
                        Links.Open("https://vendor.example/");
                        break;
                    case AnnouncementDestination.Help:
                        Links.Open("https://support.example/");
                        break;
                    default:
                        // Unknown destinations fall back to Home.
                        NavigationRequested?.Invoke(AppPage.Home);
                        break;
                }
                break;
        }
    }

    public void OpenPinnedAnnouncement()
    {
        if (PinnedAnnouncement is not { } a) return;
        AnnouncementsStore.Shared.MarkRead(a.Id);
        // Items flagged OpenInApp run their action directly; the rest open the announcements page
        // at that item.
        if (a.OpenInApp) PerformAnnouncement(a);
        else OpenAnnouncements(a.Id);
    }

    public void ClosePinnedAnnouncement()
    {
        if (PinnedAnnouncement is { } a)
            AnnouncementsStore.Shared.ClosePinned(a.Id);
    }
}
