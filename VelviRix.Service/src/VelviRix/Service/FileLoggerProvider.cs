/*
 * Writes log lines to one file under a shared lock. Each logger formats a timestamped line and
 * hands it to the provider, which appends it. Once the file passes about one megabyte, the
 * provider first rotates it to a single .1 copy.
 */
using Microsoft.Extensions.Logging;

namespace VelviRix.Service;

public sealed class FileLoggerProvider(string path) : ILoggerProvider
{
    private const long MaxBytes = 1_000_000;

    private readonly object _lock = new();

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    internal void Write(string line)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var info = new FileInfo(path);
                // Rotation is checked before each append, so the file can pass MaxBytes by one
                // line. The earlier .1 copy is overwritten, so at most two files are kept.
                if (info.Exists && info.Length > MaxBytes)
                {
                    File.Copy(path, path + ".1", true);
                    File.WriteAllText(path, "");
                }
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch
            {
            }
        }
    }

    public void Dispose() { }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Keeps the text after the last dot, so "VelviRix.Service.PipeServer" becomes
        /// "PipeServer". With no dot, LastIndexOf gives -1 and the whole name is kept.
        /// </summary>
        private readonly string _shortCategory = category[(category.LastIndexOf('.') + 1)..];

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            if (exception != null) message = $"{message} | {exception.GetType().Name}: {exception.Message}";
            provider.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {logLevel,-11} {_shortCategory}: {message}");
        }
    }
}
