/*
 * The look of one announcement, shared by its list row and its detail: AnnouncementLook maps the
 * level to an icon and a theme brush and writes the date, and AnnouncementRow copies what a row
 * shows. The rows are rebuilt whenever the store changes, so a row holds fixed values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using VelviRix.App.Core;

namespace VelviRix.App.Views;

/// <summary>One announcement as a list row: badge, title, date, unread dot and chevron.</summary>
public sealed class AnnouncementRow
{
    public AnnouncementRow(Announcement item, Geometry? icon, Geometry? chevron)
    {
        Id = item.Id;
        Title = item.Title;
        DateText = AnnouncementLook.DateText(item);
        Unread = !item.Read;
        Icon = icon;
        Chevron = chevron;
        Tint = AnnouncementLook.Tint(item);
        TintSoft = AnnouncementLook.Soft(item);
    }

    public int Id { get; }
    public string Title { get; }
    public string DateText { get; }
    public bool Unread { get; }
    public Geometry? Icon { get; }
    public Geometry? Chevron { get; }
    public IBrush? Tint { get; }
    public IBrush? TintSoft { get; }
    /// <summary>An unread title stands out in a heavier weight.</summary>
    public FontWeight TitleWeight => Unread ? FontWeight.SemiBold : FontWeight.Normal;
}

/// <summary>Icon, colours and date of an announcement, chosen by its level.</summary>
public static class AnnouncementLook
{
    public static string IconKey(Announcement item) => item.LevelType switch
    {
        Announcement.LevelKind.Description => "IconMegaphone",
        Announcement.LevelKind.Important => "IconBell",
        Announcement.LevelKind.Warning => "IconAlert",
        Announcement.LevelKind.Danger => "IconError",
        _ => "IconInfo",
    };

    /// <summary>The level's brush from the application theme now in use.</summary>
    public static IBrush? Tint(Announcement item) => Resource(item.LevelType switch
    {
        Announcement.LevelKind.Description => "BrandBrush",
        Announcement.LevelKind.Important or Announcement.LevelKind.Warning => "GoldBrush",
        Announcement.LevelKind.Danger => "DangerBrush",
        _ => "InfoBrush",
    });

    /// <summary>A faint fill of the tint, behind the icon.</summary>
    public static IBrush? Soft(Announcement item) =>
        Tint(item) is ISolidColorBrush tint ? new SolidColorBrush(tint.Color, 0.16) : null;

    /// <summary>The publication date in the user's local time and culture; blank without one.</summary>
    public static string DateText(Announcement item) => item.Date?.ToLocalTime().ToString("d") ?? "";

    static IBrush? Resource(string key) =>
        Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var value)
            ? value as IBrush
            : null;
}
