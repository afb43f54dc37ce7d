/*
 * Turns login autostart on or off by writing or deleting a desktop entry in the autostart folder
 * under the application-data directory, which on Linux is the XDG config directory. The entry runs
 * LaunchCommand with the tray argument. IsEnabled only checks whether the file exists, and
 * RefreshIfEnabled rewrites the file so its Exec line follows the current binary.
 */
namespace VelviRix.App.Core;

public static class StartupManager
{
    // The autostart flavour launches in the tray.
    public const string TrayArgument = "--tray";
    public const string IconName = "velvirix";

    private static string AutostartFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "autostart", "velvirix.desktop");

    // The command the DE should run: the AppImage path when packaged, the
    // installed path otherwise, the running binary as a last resort.
    public static string LaunchCommand
    {
        get
        {
            var appImage = Environment.GetEnvironmentVariable("APPIMAGE");
            string command;
            if (!string.IsNullOrEmpty(appImage) && File.Exists(appImage))
            {
                command = appImage;
            }
            else if (File.Exists("/usr/bin/velvirix"))
            {
                command = "/usr/bin/velvirix";
            }
            else
            {
                command = Environment.ProcessPath ?? IconName;
            }
            // Paths with spaces are wrapped in double quotes so the Exec line keeps them as one
            // argument, e.g. "/home/u/My Apps/VelviRix.AppImage" --tray.
            return command.Contains(' ') ? "\"" + command + "\"" : command;
        }
    }

    public static bool IsEnabled => File.Exists(AutostartFile);

    public static void SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AutostartFile)!);
                // The whole file is rewritten on every call, so repeating the call replaces any
                // edits with the current LaunchCommand.
                File.WriteAllText(AutostartFile, string.Join("\n",
                    "[Desktop Entry]",
                    "Type=Application",
                    "Name=VelviRix VPN",
                    "Comment=Starts VelviRix in the tray",
                    $"Exec={LaunchCommand} {TrayArgument}",
                    $"Icon={IconName}",
                    "Terminal=false",
                    "X-GNOME-Autostart-enabled=true",
                    "X-GNOME-Autostart-Delay=3") + "\n");
            }
            else if (File.Exists(AutostartFile))
            {
                File.Delete(AutostartFile);
            }
        }
        catch (Exception exception)
        {
            // Failures are logged, not thrown, so IsEnabled can still report the old state.
            Log.Write("autostart: " + exception.Message);
        }
    }

    // Refresh the Exec path after an update moved the AppImage.
    public static void RefreshIfEnabled()
    {
        if (IsEnabled)
        {
            SetEnabled(true);
        }
    }
}
