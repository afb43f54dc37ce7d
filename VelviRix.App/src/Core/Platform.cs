/*
 * Turns command-line arguments and velvirix: links into one SystemCommand, reports tunnel status
 * as a process exit code, and writes desktop launchers that run the app with --connect or
 * --disconnect. Parse scans the arguments in order and returns the first one ParseOne recognises,
 * so any later commands are ignored. The launcher flags use the same spelling that ParseOne
 * accepts, and Argument builds that spelling from a command value. The desktop folder comes from
 * the XDG user-dirs file, with Desktop under the home folder as the fallback.
 */
using Avalonia.Platform.Storage;
using VelviRix.Shared;

namespace VelviRix.App.Core;

/// <summary>Commands for scripted control from the command line and the URL scheme.</summary>
public static class SystemCommands
{
    public const string Scheme = "velvirix";

    /// <summary>First recognised command among the arguments: velvirix:// links, action= values and flags.</summary>
    public static SystemCommand Parse(IEnumerable<string> args)
    {
        foreach (var raw in args)
        {
            var command = ParseOne(raw);
            if (command != SystemCommand.None)
            {
                return command;
            }
        }

        return SystemCommand.None;
    }

    /// <summary>
    /// Splits on spaces and strips surrounding quotes from each piece before parsing. Null or blank
    /// input gives None.
    /// </summary>
    public static SystemCommand ParseCommandLine(string? commandLine) =>
        string.IsNullOrWhiteSpace(commandLine)
            ? SystemCommand.None
            : Parse(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(arg => arg.Trim('"')));

    public static SystemCommand ParseOne(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return SystemCommand.None;
        }

        var text = raw.Trim().Trim('"').ToLowerInvariant();
        if (text.StartsWith($"{Scheme}:"))
        {
            text = text[(Scheme.Length + 1)..].TrimStart('/').TrimEnd('/');
        }
        else if (text.StartsWith("action="))
        {
            text = text["action=".Length..];
        }
        else if (text.StartsWith("--") || text.StartsWith('/') || text.StartsWith('-'))
        {
            text = text.TrimStart('-', '/');
        }
        else
        {
            return SystemCommand.None;
        }

        var cut = text.IndexOfAny(['?', '&', '/']);
        if (cut >= 0)
        {
            text = text[..cut];
        }

        // Several synonyms map to each command. An unknown verb gives None, so Parse moves on to
        // later arguments.
        return text switch
        {
            "connect" or "on" or "start" => SystemCommand.Connect,
            "disconnect" or "off" or "stop" => SystemCommand.Disconnect,
            "toggle" => SystemCommand.Toggle,
            "status" => SystemCommand.Status,
            "open" or "show" => SystemCommand.Open,
            _ => SystemCommand.None,
        };
    }

    /// <summary>Process exit code: 0 connected, 1 not connected, 2 service unreachable.</summary>
    public static int StatusExitCode()
    {
        try
        {
            // Blocks on the service call. Any exception maps to 2, while a null status or any
            // state other than Connected maps to 1.
            var status = ServiceClient.Shared.StatusAsync().GetAwaiter().GetResult().Status;
            return status?.State == TunnelState.Connected ? 0 : 1;
        }
        catch
        {
            return 2;
        }
    }

    /// <summary>
    /// For example, SystemCommand.Connect gives --connect, which ParseOne maps back to Connect.
    /// </summary>
    public static string Argument(SystemCommand command) => "--" + command.ToString().ToLowerInvariant();
}

/// <summary>Desktop launchers that connect or disconnect the tunnel.</summary>
public static class DesktopShortcuts
{
    public static bool Create()
    {
        try
        {
            // If any step throws, the message is logged and false is returned. A failure while
            // writing the second launcher leaves the first one in place.
            var desktop = DesktopDirectory();
            Directory.CreateDirectory(desktop);
            var launch = StartupManager.LaunchCommand;
            Write(Path.Combine(desktop, "velvirix-connect.desktop"),
                "VelviRix - " + Loc.Get("connect"), launch + " --connect");
            Write(Path.Combine(desktop, "velvirix-disconnect.desktop"),
                "VelviRix - " + Loc.Get("disconnect"), launch + " --disconnect");
            return true;
        }
        catch (Exception error)
        {
            Log.Write("desktop shortcuts: " + error.Message);
            return false;
        }
    }

    static void Write(string path, string name, string exec)
    {
        // Writes a freedesktop desktop entry whose Exec line is the app's launch command plus a
        // flag. Mode 744 gives the owner execute permission, and read access to everyone.
        File.WriteAllText(path,
            $"[Desktop Entry]\nType=Application\nName={name}\nExec={exec}\nIcon=velvirix\n" +
            "Terminal=false\n");
        File.SetUnixFileMode(path,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.OtherRead);
    }

    static string DesktopDirectory()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        try
        {
            var userDirs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "user-dirs.dirs");
            // Reads XDG_DESKTOP_DIR from user-dirs.dirs in the config folder and expands $HOME.
            // For example, XDG_DESKTOP_DIR="$HOME/Schreibtisch" gives the home path plus
            // /Schreibtisch. A missing file or an empty value falls back to Desktop under home.
            foreach (var line in File.ReadLines(userDirs))
            {
                if (line.StartsWith("XDG_DESKTOP_DIR=", StringComparison.Ordinal))
                {
                    var value = line["XDG_DESKTOP_DIR=".Length..].Trim('"')
                        .Replace("$HOME", home);
                    if (value.Length > 0)
                    {
                        return value;
                    }
                }
            }
        }
        catch
        {
        }

        return Path.Combine(home, "Desktop");
    }
}
