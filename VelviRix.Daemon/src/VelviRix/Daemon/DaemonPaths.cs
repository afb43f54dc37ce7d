/*
 * Fixed filesystem locations for the daemon's persistent data, logs and runtime state, with each
 * file path built under one of these directories.
 */
namespace VelviRix.Daemon;

public static class DaemonPaths
{
    public const string DataDirectory = "/var/lib/velvirix";
    public const string LogDirectory = "/var/log/velvirix";
    public const string RuntimeDirectory = "/run/velvirix";
    public static string XrayLog => Path.Combine(LogDirectory, "xray-error.log");
    public static string DaemonLog => Path.Combine(LogDirectory, "daemon.log");
    public static string LastConfig => Path.Combine(DataDirectory, "last-config.json");
}
