/*
 * Detects whether the background systemd unit is installed and repairs it behind a pkexec prompt.
 * When the bundled installer's daemon VERSION matches the installed one, or when only the
 * installed unit exists, FixAsync runs systemctl enable --now. When the bundled payload differs or
 * nothing is installed, it copies the installer directory into a temp staging folder and runs
 * install-service.sh from there. With neither available it returns false. The staging folder is
 * deleted afterwards, ignoring failures, and the result is true only on exit code 0.
 */
using System.Diagnostics;

namespace VelviRix.App.Core;

public static class ServiceSetup
{
    private static readonly string[] UnitPaths =
    {
        "/etc/systemd/system/velvirixd.service",
        "/usr/lib/systemd/system/velvirixd.service",
        "/lib/systemd/system/velvirixd.service"
    };

    /// <summary>
    /// Installed only means a unit file exists in one of the three standard locations; whether the
    /// service runs is not checked.
    /// </summary>
    public static bool IsInstalled => UnitPaths.Any(File.Exists);

    // The installer bundled into this (AppImage) package, if any.
    private static string? BundledInstaller
    {
        get
        {
            // AppRun exports APPDIR (the runtime mount).
            var appDir = Environment.GetEnvironmentVariable("APPDIR");
            if (string.IsNullOrEmpty(appDir))
            {
                return null;
            }
            var candidate = Path.Combine(appDir, "usr", "lib", "velvirix", "install-service.sh");
            // Null when APPDIR is unset or the script is absent, which leaves CanFix depending on
            // IsInstalled alone.
            return File.Exists(candidate) ? candidate : null;
        }
    }

    // Something can be fixed either through the packaged installer or
    // through the installed systemd unit.
    public static bool CanFix => BundledInstaller != null || IsInstalled;

    // Triggers the polkit prompt from within the app. Returns true when the
    // setup command ran and succeeded.
    public static async Task<bool> FixAsync()
    {
        string? staging = null;
        string[] command;
        if (BundledInstaller is { } installerSource)
        {
            if (IsInstalled && !BundledIsNewer())
            {
                // Same payload: just (re)start + enable.
                command = new[] { "pkexec", "systemctl", "enable", "--now", "velvirixd.service" };
            }
            else
            {
                // A random 8-hex-character suffix, e.g. velvirix-setup-3f9a1c2b, keeps concurrent
                // or leftover runs apart.
                staging =
                    Path.Combine(Path.GetTempPath(), "velvirix-setup-" + Guid.NewGuid().ToString("N")[..8]);
                try
                {
                    CopyDirectory(Path.GetDirectoryName(installerSource)!, staging);
                }
                catch (Exception exception)
                {
                    Log.Write("service setup: copy failed: " + exception.Message);
                    return false;
                }
                // The elevated shell runs the staged copy of the script and gets the staging
                // directory as its argument, so it works from the copied files rather than from
                // APPDIR.
                command = new[] { "pkexec", "/bin/sh",
                    Path.Combine(staging, "install-service.sh"), staging };
            }
        }
        else if (IsInstalled)
        {
            // The service exists but isn't running.
            command = new[] { "pkexec", "systemctl", "enable", "--now", "velvirixd.service" };
        }
        else
        {
            return false;
        }

        try
        {
            var info = new ProcessStartInfo(command[0]) { UseShellExecute = false };
            foreach (var argument in command.Skip(1))
            {
                info.ArgumentList.Add(argument);
            }
            using var process = Process.Start(info);
            if (process == null)
            {
                return false;
            }
            await process.WaitForExitAsync();
            // Logs the first two arguments, e.g. "systemctl enable" or "/bin/sh
            // <staging>/install-service.sh".
            Log.Write($"service setup ({string.Join(' ', command.Skip(1).Take(2))}): exit {process.ExitCode}");
            return process.ExitCode == 0;
        }
        catch (Exception exception)
        {
            Log.Write("service setup failed: " + exception.Message);
            return false;
        }
        finally
        {
            if (staging != null)
            {
                try { Directory.Delete(staging, recursive: true); } catch { }
            }
        }
    }

    /// <summary>
    /// Keeps each file's mode and adds read for user, group and other, so executable bits survive;
    /// each directory is set to rwxr-xr-x after its contents are copied.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
        {
            var destination = Path.Combine(to, Path.GetFileName(file));
            File.Copy(file, destination, overwrite: true);
            File.SetUnixFileMode(
                destination,
                File.GetUnixFileMode(file)
                    | UnixFileMode.UserRead
                    | UnixFileMode.GroupRead
                    | UnixFileMode.OtherRead);
        }
        foreach (var directory in Directory.GetDirectories(from))
        {
            CopyDirectory(directory, Path.Combine(to, Path.GetFileName(directory)));
        }
        File.SetUnixFileMode(
            to,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    }

    /// <summary>
    /// Any difference in the trimmed VERSION text counts as newer, not only a higher version. A
    /// missing installed VERSION or any read error also returns true and forces a full reinstall.
    /// It is only called when BundledInstaller is non-null, so APPDIR is set here.
    /// </summary>
    private static bool BundledIsNewer()
    {
        try
        {
            var appDir = Environment.GetEnvironmentVariable("APPDIR") ?? "";
            var bundled = Path.Combine(appDir, "usr", "lib", "velvirix", "daemon", "VERSION");
            return !File.Exists("/opt/velvirix/daemon/VERSION")
                   || File.ReadAllText("/opt/velvirix/daemon/VERSION").Trim()
                   != File.ReadAllText(bundled).Trim();
        }
        catch
        {
            return true;
        }
    }
}
