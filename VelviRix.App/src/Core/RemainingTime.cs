/*
 * Turns a future instant into at most two units of remaining time: days and hours, hours and
 * minutes, or minutes alone, joined with a localized separator.
 */
namespace VelviRix.App.Core;

// Localized remaining-time phrasing for the status line.
public static class RemainingTime
{
    public static string Text(DateTimeOffset until)
    {
        var remainingSeconds = Math.Max(0, (until - DateTimeOffset.UtcNow).TotalSeconds);
        // Rounds up to whole minutes, so 1 second left shows 1 minute and a past instant shows 0.
        // For example, 1,530 minutes gives 1 day and 1 hour, and the remaining 30 minutes are
        // dropped.
        var totalMinutes = (int)Math.Ceiling(remainingSeconds / 60.0);
        var days = totalMinutes / (24 * 60);
        var hours = totalMinutes % (24 * 60) / 60;
        var minutes = totalMinutes % 60;
        var parts = new List<string>();
        if (totalMinutes >= 24 * 60)
        {
            parts.Add(Unit("day", days));
            if (hours > 0)
            {
                parts.Add(Unit("hour", hours));
            }
        }
        else if (totalMinutes >= 60)
        {
            parts.Add(Unit("hour", totalMinutes / 60));
            if (minutes > 0)
            {
                parts.Add(Unit("minute", minutes));
            }
        }
        else
        {
            parts.Add(Unit("minute", totalMinutes));
        }
        return string.Join(Loc.Get("dur_join"), parts);
    }

    private static string Unit(string name, int value) =>
        Loc.Format((value == 1 ? "dur_" + name + "_one %lld" : "dur_" + name + "_other %lld"), value);
}
