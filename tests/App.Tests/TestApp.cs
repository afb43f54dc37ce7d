/*
 * The headless Avalonia session the app's UI tests run in: the app's own App, started the way
 * Program starts it but on the headless platform, afresh for each test (the default isolation).
 * Before any of the app's classes runs, HOME and XDG_RUNTIME_DIR point at a folder of this run,
 * so settings, autostart entries, desktop shortcuts and the single-instance socket stay there.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(VelviRix.App.Tests.TestApp))]

namespace VelviRix.App.Tests;

public static class TestApp
{
    public static string Home { get; private set; } = "";

    [ModuleInitializer]
    internal static void PointHomeAway()
    {
        Home = Directory.CreateTempSubdirectory("velvirix-app-home").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, "run"));
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", Path.Combine(Home, "run"));
        if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is null)
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
