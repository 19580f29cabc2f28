/*
 * Writes log entries to text files in one folder, one file a day (relay-yyyy-MM-dd.log). Every
 * entry that passes the host's filters becomes one line with the local time, level, category and
 * message, followed by the exception when there is one. Writes from all loggers go through one
 * lock, so lines from several threads never interleave; Dispose closes the open file.
 */
namespace RelayHub;

/// <summary>Журнал в файлы папки: по файлу на день</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _dir;
    private readonly Lock _sync = new();
    private StreamWriter? _file;
    private string? _day;
    private bool _disposed;

    public FileLoggerProvider(string dir)
    {
        _dir = dir;
        Directory.CreateDirectory(dir);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// The file is opened for appending on the first line of each day and flushed after every
    /// line, so a crash loses nothing already logged.
    /// </summary>
    private void Write(DateTime now, string line)
    {
        lock (_sync)
        {
            if (_disposed) return;
            var day = now.ToString("yyyy-MM-dd");
            if (day != _day)
            {
                _file?.Dispose();
                _file = new StreamWriter(Path.Combine(_dir, "relay-" + day + ".log"), append: true) { AutoFlush = true };
                _day = day;
            }
            _file!.WriteLine(line);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _file?.Dispose();
            _file = null;
        }
    }

    // Те же короткие имена уровней, что и в консоли
    private static string Level(LogLevel level) => level switch
    {
        LogLevel.Trace => "trce",
        LogLevel.Debug => "dbug",
        LogLevel.Information => "info",
        LogLevel.Warning => "warn",
        LogLevel.Error => "fail",
        _ => "crit",
    };

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss} {Level(logLevel)} {category}: {formatter(state, exception)}";
            if (exception != null) line += Environment.NewLine + exception;
            owner.Write(now, line);
        }
    }
}
