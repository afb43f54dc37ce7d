/*
 * Shows connection and license notices through the desktop notification service and turns clicks
 * on their buttons back into SystemCommand values. Register locates gdbus and starts a gdbus
 * monitor whose lines feed OnMonitorLine. Show sends each notice from a background task, first as
 * a gdbus Notify call, then through notify-send if that fails. A successful Notify records the
 * returned id under a tag and the notice's action keys under that id, both guarded by Lock, so a
 * later notice with the same tag replaces the earlier one and a click maps back to its command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace VelviRix.App.Core;

/// Talks to the desktop's notification service directly, over D-Bus.
///
/// No desktop toolkit in between. Avalonia, GTK and KDE all go through
/// org.freedesktop.Notifications - the toolkit is just a helper process that
/// then makes this exact call - so going direct changes what appears, not
/// whether it appears. What it changes is the rest: no toolkit initialising
/// inside a process that holds the VPN's open descriptors, and every reply
/// parsed by one known method rather than whatever text the desktop printed.
///
/// Two routes, tried in order:
///
///   1. gdbus - ships in glib2, which is already here, and understands actions.
///      Buttons work, and clicking one reports back.
///   2. notify-send - the fallback, for a desktop without gdbus or a call that
///      failed. It prints nothing useful about the notification it raised, so
///      it is raised without buttons.
public static partial class Notifications
{
    private const string Bus = "org.freedesktop.Notifications";
    private const string ObjectPath = "/org/freedesktop/Notifications";

    // One slot per purpose, so the connection notice is replaced rather than
    // stacked - fifty stale "connected" popups is not a useful history.
    private const string ConnectionTag = "connection";

    private static Action<SystemCommand>? _onCommand;
    private static Process? _monitor;
    /// <summary>
    /// Resolved only in Register; until then it is null and every notice goes through notify-send,
    /// without buttons.
    /// </summary>
    private static string? _gdbus;

    /// Starts listening for what people do with the notifications.
    ///
    /// Must be called once the main window exists: a button with nothing
    /// behind it is a control that promises something it cannot do.
    public static void Register(Action<SystemCommand> onCommand)
    {
        // Stored even when gdbus is missing, though without the monitor nothing will ever invoke
        // it.
        _onCommand = onCommand;

        _gdbus = Which("gdbus");
        if (_gdbus is null)
        {
            Log.Write("notifications: gdbus not found, using notify-send (no buttons)");
            return;
        }

        try
        {
            // `monitor` prints every signal the service emits, one per line;
            // the clicks are picked out of them in OnMonitorLine.
            var psi = new ProcessStartInfo(_gdbus)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Limits the monitor to the notification service's object, whose signals still include
            // those about other applications' notifications.
            foreach (var a in new[] { "monitor", "--session", "--dest", Bus, "--object-path", ObjectPath })
            {
                psi.ArgumentList.Add(a);
            }

            var process = Process.Start(psi);
            if (process is null)
            {
                return;
            }

            // The handler runs on a thread-pool thread, and so does the command it dispatches;
            // e.Data is null once the stream ends.
            process.OutputDataReceived += (_, e) => OnMonitorLine(e.Data);
            process.BeginOutputReadLine();
            // Kept only so Unregister can stop it.
            _monitor = process;
        }
        catch (Exception e)
        {
            Log.Write("notifications: monitor failed: " + e.Message);
        }
    }

    public static void Unregister()
    {
        try
        {
            // Any failure to kill is ignored, and the reference is dropped either way.
            _monitor?.Kill();
        }
        catch
        {
        }
        _monitor = null;
    }

    public static bool Enabled
    {
        // Defaults to on. It gates only the connection notices; the license notices below are
        // shown regardless.
        get => AppSettings.GetBool("connectionNotifications", true);
        set => AppSettings.Set("connectionNotifications", value);
    }

    // ---------------------------------------------------------------------
    // What people see
    // ---------------------------------------------------------------------

    public static void Connected(string location)
    {
        if (!Enabled)
        {
            return;
        }
        // The placeholder is part of the key, so without a translation the key itself is
        // formatted: for the location "Berlin" the text becomes "notif_connected_body Berlin".
        Show(ConnectionTag, Loc.Get("notif_connected_title"),
             Loc.Format("notif_connected_body %@", location),
             (Loc.Get("disconnect"), SystemCommand.Disconnect));
    }

    public static void ConnectionLost(bool willRetry)
    {
        if (!Enabled)
        {
            return;
        }
        // While a retry is pending there is no button; only a final loss offers Connect.
        Show(ConnectionTag, Loc.Get("notif_lost_title"),
             Loc.Get(willRetry ? "notif_lost_retry" : "notif_lost_body"),
             willRetry ? null : (Loc.Get("connect"), SystemCommand.Connect));
    }

    public static void Reconnected(string location)
    {
        if (!Enabled)
        {
            return;
        }
        // Shares the connected body text, so only the title tells the two notices apart.
        Show(ConnectionTag, Loc.Get("notif_reconnected_title"),
             Loc.Format("notif_connected_body %@", location),
             (Loc.Get("disconnect"), SystemCommand.Disconnect));
    }

    /// A disconnect is the user's own doing, not something to announce.
    public static void ClearConnection()
    {
        uint id;
        // The id and its actions are dropped under the lock before the close is sent, so a click
        // arriving on the closing notice finds no actions and is ignored.
        lock (Lock)
        {
            // Nothing is recorded for a notice raised through notify-send, so such a notice stays
            // up until it expires.
            if (!IdsByTag.Remove(ConnectionTag, out id))
            {
                return;
            }
            ActionsById.Remove(id);
        }

        if (_gdbus is not null)
        {
            // Not awaited; a failed close only leaves the popup on screen until its timeout.
            _ = RunAsync(_gdbus, new[]
            {
                "call", "--session", "--dest", Bus, "--object-path", ObjectPath,
                "--method", "org.freedesktop.Notifications.CloseNotification",
                id.ToString(),
            });
        }
    }

    /// A nudge well ahead of a license running out, and a farewell at the end.
    ///
    /// The dashboard already shows the date, but a nudge is for when this
    /// window is closed and the tray is the whole of the application - the one
    /// place a quiet page with a dated banner is not seen.
    public static void LicenseEndingSoon(string timeLeft) =>
        Show("license", Loc.Get("notif_license_soon_title"),
             Loc.Format("notif_license_soon_body %@", timeLeft),
             (Loc.Get("account"), SystemCommand.Open));

    /// <summary>
    /// Uses the same "license" slot as the ending-soon notice, so it replaces that notice rather
    /// than adding a second one.
    /// </summary>
    public static void LicenseEnded() =>
        Show("license", Loc.Get("notif_license_ended_title"),
             Loc.Get("notif_license_ended_body"),
             (Loc.Get("account"), SystemCommand.Open));

    /// An icon installed with the application rather than a theme name - so
    /// the same icon is shown wherever this was installed.
    private static string IconPath =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png") is var bundled && File.Exists(bundled)
            ? bundled
            : StartupManager.IconName;

    // ---------------------------------------------------------------------
    // Sending
    // ---------------------------------------------------------------------

    private static void Show(string tag, string title, string body,
                             (string Label, SystemCommand Command)? button)
    {
        // The caller returns at once and never sees a failure, which only reaches the log.
        _ = Task.Run(async () =>
        {
            try
            {
                // A false result, from a failed call or an unreadable reply, falls through to
                // notify-send.
                if (_gdbus is not null && await ShowWithGdbusAsync(tag, title, body, button))
                {
                    return;
                }

                // The plain notification. Reached when gdbus is absent or its
                // call failed, because returning then would lose the notification.
                var send = Which("notify-send");
                // With neither tool present the notice is simply not shown.
                if (send is not null)
                {
                    await RunAsync(send, new[]
                    {
                        "--app-name=VelviRix VPN",
                        "--icon=" + IconPath,
                        title, body,
                    });
                }
            }
            catch (Exception e)
            {
                Log.Write("notification failed: " + e.Message);
            }
        });
    }

    private static async Task<bool> ShowWithGdbusAsync(
        string tag, string title, string body, (string Label, SystemCommand Command)? button)
    {
        // Replacing the previous one and keeping its id, rather than closing
        // it and raising a new one. Closing first would blink the popup and
        // send the click's target from one notification to the next.
        uint replaceId;
        // Zero when the tag has nothing yet, which the notification specification treats as a
        // request for a new notification.
        lock (Lock)
        {
            replaceId = IdsByTag.GetValueOrDefault(tag);
        }

        // The label and the command it means, kept together so a click can be
        // read back to an action rather than compared as a string.
        var actions = new Dictionary<string, SystemCommand> { ["default"] = SystemCommand.Open };

        // A single quote inside goes behind a backslash - gdbus reads the
        // argument back with GLib's variant parser, the same rule as GVariant.
        var actionList = new System.Text.StringBuilder("['default', ''");
        // The action array alternates keys and labels; with a Disconnect button it becomes
        // ['default', '', 'disconnect', 'Disconnect'], and the default entry is the one invoked by
        // a click on the notice itself.
        if (button is { } extra)
        {
            // The key is the enum member's name in lower case, which is what the monitor later
            // reports back in ActionInvoked.
            var key = extra.Command.ToString().ToLowerInvariant();
            actions[key] = extra.Command;
            actionList.Append(", ").Append(Quote(key)).Append(", ").Append(Quote(extra.Label));
        }
        actionList.Append(']');

        // Each entry is a separate process argument, and gdbus parses the quoted ones as GVariant
        // text; RunAsync returns null for a non-zero exit.
        var output = await RunAsync(_gdbus!, new[]
        {
            "call", "--session", "--dest", Bus, "--object-path", ObjectPath,
            "--method", "org.freedesktop.Notifications.Notify",
            Quote("VelviRix VPN"),                  // app_name
            replaceId.ToString(),                   // replaces_id
            Quote(IconPath),                        // app_icon - a path, which the
                                                    // spec accepts where a name would do
            Quote(title),
            Quote(body),
            actionList.ToString(),
            "{'desktop-entry': <'velvirix'>}",      // hints - the desktop entry the
                                                    // notification belongs to
            "8000",                                 // expire_timeout
        });

        // `uint32 4217` - the id the caller keeps so it can replace or close this.
        var match = Regex.Match(output ?? "", @"uint32 (\d+)");
        // No id in the reply means nothing is recorded, so the tag keeps its earlier id.
        if (!match.Success || !uint.TryParse(match.Groups[1].Value, out var id))
        {
            return false;
        }

        // When the notice replaced its predecessor the two ids are equal; removing before
        // assigning leaves the entry holding the new actions rather than none.
        lock (Lock)
        {
            if (IdsByTag.TryGetValue(tag, out var previous))
            {
                ActionsById.Remove(previous);
            }
            IdsByTag[tag] = id;
            ActionsById[id] = actions;
        }
        return true;
    }

    /// For a value inside one of gdbus's argument strings: single-quoted, with
    /// the handful of characters it must not contain made safe.
    private static string Quote(string text) => "'" + text
        .Replace("\\", "\\\\")
        .Replace("'", "\\'")
        .Replace("\n", " ") + "'";

    // ---------------------------------------------------------------------
    // Who was clicked
    // ---------------------------------------------------------------------

    // The signal is `ActionInvoked (uint32 4217, 'disconnect')`. The id is what
    // lets a click be told apart from the same D-Bus signal reporting one on
    // another application's notification.
    private static readonly Dictionary<string, uint> IdsByTag = new();
    /// <summary>
    /// Entries are removed only when their tag is shown again or cleared, not when a notice
    /// expires.
    /// </summary>
    private static readonly Dictionary<uint, Dictionary<string, SystemCommand>> ActionsById = new();

    /// <summary>
    /// Guards both maps, which are touched from Show's background tasks, the monitor's output
    /// thread and the caller of ClearConnection.
    /// </summary>
    private static readonly object Lock = new();

    /// <summary>
    /// The action key is read up to the next single quote, so only keys without one can match; the
    /// keys built here contain none.
    /// </summary>
    [GeneratedRegex(@"ActionInvoked \(uint32 (\d+), '([^']*)'\)")]
    private static partial Regex ActionInvoked();

    private static void OnMonitorLine(string? line)
    {
        // A plain text test skips the regex for the many unrelated signals the monitor prints.
        if (line is null || !line.Contains("ActionInvoked", StringComparison.Ordinal))
        {
            return;
        }

        var match = ActionInvoked().Match(line);
        if (!match.Success || !uint.TryParse(match.Groups[1].Value, out var id))
        {
            return;
        }

        SystemCommand command;
        lock (Lock)
        {
            if (!ActionsById.TryGetValue(id, out var actions))
            {
                return;   // someone else's notification
            }
            // A key the notice never offered falls back to Open.
            command = actions.TryGetValue(match.Groups[2].Value, out var c)
                ? c : SystemCommand.Open;
        }

        // Invoked outside the lock and on the monitor's thread, so the handler must move any UI
        // work to the UI thread itself.
        _onCommand?.Invoke(command);
    }

    // ---------------------------------------------------------------------
    // Running
    // ---------------------------------------------------------------------

    private static async Task<string?> RunAsync(string file, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args)
        {
            psi.ArgumentList.Add(a);
        }

        using var process = Process.Start(psi);
        if (process is null)
        {
            return null;
        }

        // Standard output is read to the end before waiting, so the whole reply is in hand when
        // the exit code is checked.
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // Any non-zero exit yields null, even when output was printed.
        return process.ExitCode == 0 ? output : null;
    }

    internal static string? Which(string file)
    {
        // PATH itself, not a guess at where this distribution keeps its tools.
        var path = Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin:/bin";
        // With PATH unset, the two standard directories are searched. Empty entries, as in "a::b",
        // are dropped, and /usr/bin is always tried last even when PATH omits it; the first
        // existing file wins.
        foreach (var dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries)
                     .Append("/usr/bin"))
        {
            var candidate = Path.Combine(dir, file);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }
}
