/*
 * The Avalonia application and the app's start. Program sets LaunchCommand and StartHidden before
 * the framework starts; OnFrameworkInitializationCompleted then loads the language, creates the
 * shared view model on the UI dispatcher, the main window (left hidden for tray launches), the
 * tray icon, the single-instance listener and the notification actions, and starts the view
 * model. Commands from a second launch or a notification button reach the view model on the UI
 * thread. Quit undoes all of it and ends the lifetime, which Program starts with explicit
 * shutdown, so hiding the window never ends the app.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using VelviRix.App.Core;
using VelviRix.App.ViewModels;

namespace VelviRix.App;

public partial class App : Application
{
    private Tray? _tray;

    public static MainViewModel VM { get; private set; } = null!;

    public static MainWindow? MainWindow { get; private set; }

    /// <summary>The command this process was started with; run once the view model is ready.</summary>
    public static SystemCommand LaunchCommand { get; set; }

    public static bool StartHidden { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Loc.Load();
        VM = new MainViewModel(UiDispatcher.Shared);

        MainWindow = new MainWindow();
        if (!StartHidden)
        {
            MainWindow.Show();
        }

        _tray = new Tray(this, MainWindow);
        VM.ShowWindowRequested += () => MainWindow?.ShowAndActivate();

        // A second launch with no command of its own brings the window back.
        SingleInstance.Listen(args =>
        {
            var command = SystemCommands.Parse(args);
            RunOnUiThread(command == SystemCommand.None ? SystemCommand.Open : command);
        });
        Notifications.Register(RunOnUiThread);

        // Queued before the start, so the view model runs it at Ready in place of auto-connect.
        if (LaunchCommand != SystemCommand.None)
        {
            _ = VM.RunSystemCommandAsync(LaunchCommand);
        }
        _ = VM.StartAsync(showSplash: !StartHidden);

        base.OnFrameworkInitializationCompleted();
    }

    private static void RunOnUiThread(SystemCommand command) =>
        Dispatcher.UIThread.Post(() => _ = VM.RunSystemCommandAsync(command));

    public void Quit()
    {
        Log.Write("quit");
        VM.Shutdown();
        Notifications.Unregister();
        SingleInstance.Stop();
        _tray?.Dispose();
        _tray = null;
        MainWindow?.CloseForReal();
        MainWindow = null;
        (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}
