/*
 * Derives every file location the service uses from a VelviRix folder in the machine-wide
 * application data directory, recomputing each path on every read.
 */
namespace VelviRix.Service;

/// Well-known locations under the shared application data folder. Every
/// path is absolute.
public static class ServicePaths
{
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelviRix");

    public static string XrayLog => Path.Combine(DataDirectory, "xray-error.log");

    public static string ServiceLog => Path.Combine(DataDirectory, "service.log");

    public static string LastConfig => Path.Combine(DataDirectory, "last-config.json");
}
