/*
 * This build's version as three numbers, read from the assembly (the project's Version), for
 * example "1.0.0". Remote config and announcement filters compare against it.
 */
namespace VelviRix.App.Core;

public static class AppInfo
{
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
