/*
 * Auto-connect's two flags, kept in AppSettings so they outlive the process: Enabled is the user's
 * setting, and Paused is set by a manual or command-line disconnect and cleared by the next
 * connect, so a --disconnect run while the app is closed still holds at its next start.
 */
namespace VelviRix.App.Core;

public static class AutoConnectState
{
    public static bool Enabled
    {
        get => AppSettings.GetBool("autoConnect");
        set => AppSettings.Set("autoConnect", value);
    }

    public static bool Paused
    {
        get => AppSettings.GetBool("autoConnectPaused");
        set => AppSettings.Set("autoConnectPaused", value);
    }
}
