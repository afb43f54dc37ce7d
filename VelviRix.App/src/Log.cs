/*
 * Appends timestamped lines to app.log in the settings directory under one static lock, so calls
 * from different threads never interleave, and silently drops any write that fails.
 */
using System;
using System.IO;
using VelviRix.App.Core;

namespace VelviRix.App;

public static class Log
{
    private static readonly object Lock = new();

    public static void Write(string message)
    {
        lock (Lock)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.Directory);
                var path = Path.Combine(AppSettings.Directory, "app.log");

                // Past 500,000 bytes the whole log is emptied, not rotated, so the file stays
                // roughly that size.
                if (File.Exists(path) && new FileInfo(path).Length > 500_000)
                {
                    File.WriteAllText(path, "");
                }

                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
                // Never let logging crash the app.
            }
        }
    }
}
