/*
 * Dispatches the launch command. Status is answered on the console with an exit code, a launch
 * handed to a running copy exits with 0, and disconnect runs once without any UI. Every other
 * launch starts the Avalonia app, hidden for --tray, connect and toggle. The command is passed on
 * through App.LaunchCommand, and a fatal startup error is logged and rethrown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;
using VelviRix.App.Views;

namespace VelviRix.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var command = SystemCommands.Parse(args);

        if (command == SystemCommand.Status)
        {
            var code = SystemCommands.StatusExitCode();
            // Exit code 0 prints connected and 1 prints disconnected; any other code prints
            // service unavailable.
            Console.WriteLine(code == 0 ? "connected" : code == 1 ? "disconnected" : "service unavailable");
            return code;
        }

        // A second launch, with or without a command, hands its command to the
        // running instance instead of spawning a duplicate window and tray icon.
        if (SingleInstance.HandOffToRunningInstance(args))
        {
            return 0;
        }

        if (command == SystemCommand.Disconnect)
        {
            // Auto-connect is paused before disconnecting, and any failure of the call is
            // swallowed, so this path always exits with 0.
            AutoConnectState.Paused = true;
            try
            {
                ServiceClient.Shared.DisconnectAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }
            return 0;
        }

        // Connect and toggle are tray-first commands. Starting the app hidden
        // keeps the glass window from flashing on every shortcut trigger.
        App.LaunchCommand = command;
        App.StartHidden = Array.Exists(args, a => a == StartupManager.TrayArgument)
                      || command == SystemCommand.Connect
                      || command == SystemCommand.Disconnect
                      || command == SystemCommand.Toggle;

        try
        {
            // With OnExplicitShutdown, hiding the main window does not end the app; only an
            // explicit shutdown does.
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception ex)
        {
            Log.Write("Fatal: " + ex);
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new X11PlatformOptions { WmClass = "velvirix" })
            .LogToTrace();
}
