/*
 * Writes the lines from every logger it creates into one file, and rotates that file once it grows
 * past about a megabyte. Each FileLogger turns an entry into a timestamped line with its level and
 * the last part of its category, then hands it to the provider's Write. Write takes a shared lock
 * so that lines from loggers on different threads don't interleave. Rotation copies the file to a
 * ".1" sibling and empties the original, so only one older file is kept.
 */
using Microsoft.Extensions.Logging;

namespace VelviRix.Daemon;

public sealed class FileLoggerProvider(string path) : ILoggerProvider
{
    private readonly string _path = path;
    private readonly object _lock = new();
    private const long MaxBytes = 1_000_000;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Write(string line)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var info = new FileInfo(_path);
                // The size is checked before appending, so the file can end up larger than
                // MaxBytes by the line that crosses the limit.
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Copy(_path, _path + ".1", overwrite: true);
                    File.WriteAllText(_path, "");
                }

                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch { /* logging must never crash the service */ }
        }
    }

    public void Dispose() { }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// For example, "VelviRix.Daemon.TunnelController" becomes "TunnelController"; a name with
        /// no dot gives -1 + 1 = 0 and is kept whole.
        /// </summary>
        private readonly string _shortCategory = category[(category.LastIndexOf('.') + 1)..];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            // Only the exception's type name and message are added, not its stack trace.
            if (exception is not null) message += $" | {exception.GetType().Name}: {exception.Message}";
            provider.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel,-11} {_shortCategory}: {message}");
        }
    }
}
