/*
 * Loads flag images by code from the app's Assets folder and keeps one decoded bitmap per
 * normalized code for the life of the process.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;

namespace VelviRix.App.ViewModels
{
    public static class FlagImages
    {
        private static readonly Dictionary<string, Bitmap> Cache = new(StringComparer.OrdinalIgnoreCase);

        public static Bitmap For(string code)
        {
            // Blank or null codes share the "_" entry, and " DE " and "de" map to the same key.
            string key = string.IsNullOrWhiteSpace(code) ? "_" : code.Trim().ToLowerInvariant();
            if (Cache.TryGetValue(key, out var cached)) return cached;

            string root = AppContext.BaseDirectory;
            string flagPath = Path.Combine(root, "Assets", "Flags", key + ".png");
            string fallbackPath = Path.Combine(root, "Assets", "AppIcon.png");

            // A missing flag falls back to the app icon, which is cached under the flag's key so
            // later lookups skip the disk.
            if (!File.Exists(flagPath)) flagPath = fallbackPath;

            using var stream = File.OpenRead(flagPath);
            var bmp = Bitmap.DecodeToWidth(stream, 72, BitmapInterpolationMode.HighQuality);
            Cache[key] = bmp;
            return bmp;
        }
    }
}
