using Microsoft.Extensions.Logging;

namespace IxteNo.Services;

/// <summary>Grava no arquivo de log (um por dia, na pasta dir) as mensagens a partir de minLevel.</summary>
public sealed class AppLogger(string dir, LogLevel minLevel) : ILoggerProvider
{
    /// <summary>
    /// The lock is static, so every AppLogger instance shares it, and lines written from different
    /// threads or providers never interleave in the same file.
    /// </summary>
    private static readonly object Gate = new();

    private LogLevel MinLevel => minLevel;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(dir);
                // The file name takes the local date at each write, so a process that keeps
                // running past midnight starts a new file without a restart.
                File.AppendAllText(Path.Combine(dir, $"ixteno-{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch { } // o log nunca derruba o programa
    }

    private sealed class FileLogger(AppLogger owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// None is excluded explicitly because None &gt;= minLevel would otherwise pass when
        /// minLevel is itself None.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= owner.MinLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {category}: {formatter(state, exception)}{(exception is null ? "" : Environment.NewLine + exception)}");
        }
    }
}
