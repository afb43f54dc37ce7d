/*
 * Looks up an icon geometry by its resource key (IconCheck, IconCopy, ...) in the application's
 * resources, for code that swaps icons at run time. Null when the key is unknown or no
 * application is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelviRix.App.Core;

public static class Icons
{
    public static Geometry? Get(string key) =>
        Application.Current is { } app && app.TryFindResource(key, app.ActualThemeVariant, out var value)
            ? value as Geometry
            : null;
}
