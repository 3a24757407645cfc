/*
 * An ILoggerProvider that appends Information and above to daily text files under
 * dataDirectory/logs, starting numbered part files when a file reaches 5 MiB. Each Category logger
 * formats its line and calls Write, which takes _gate, gets a writer from Open and flushes at
 * Warning and above. Open also prunes old files every time it creates a writer. Files() takes the
 * same lock to flush before an export reads the files. After Dispose, every later line is dropped.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ValriVo.Web.Diagnostics;

/// <summary>
/// 落到本机的日志。按天分文件，一份满了再分片。
///
/// 警告及以上的那一行写完马上刷盘：卡死的那一刻，没落盘的那几行
/// 就是什么也拿不到。
/// </summary>
public sealed class DiagnosticLog : ILoggerProvider
{
    /// <summary>
    /// RemoveOldFiles deletes files whose date is more than six days before today, i.e. it keeps
    /// seven calendar days counting today.
    /// </summary>
    private const int KeepDays = 7;
    /// <summary>
    /// After the date cut, the oldest names are deleted until at most this many files remain.
    /// </summary>
    private const int KeepFiles = 10;
    /// <summary>
    /// 5 MiB per file, i.e. 5 × 1,048,576 = 5,242,880 bytes, before a new part is started.
    /// </summary>
    private const long MaxFileBytes = 5L << 20;

    /// <summary>
    /// UTF-8 without a byte order mark, so appending to an existing file never inserts a mark
    /// partway through it.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>
    /// _gate guards _writer, _day, _part and _disposed; each access to them happens under this
    /// lock.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeProvider _time;

    private StreamWriter? _writer;
    /// <summary>
    /// Starts empty so the first Open always treats the date as a new day and resets _part.
    /// </summary>
    private string _day = string.Empty;
    private int _part;
    private bool _disposed;

    public DiagnosticLog(string dataDirectory, TimeProvider? time = null)
    {
        Directory = Path.Combine(dataDirectory, "logs");
        _time = time ?? TimeProvider.System;
    }

    /// <summary>日志所在的文件夹（导出要用）。</summary>
    public string Directory { get; }

    public ILogger CreateLogger(string categoryName) => new Category(this, Shorten(categoryName));

    /// <summary>给导出用：现在这几份（最新那一份顺便刷掉）。</summary>
    public IReadOnlyList<string> Files()
    {
        lock (_gate)
        {
            _writer?.Flush();
        }

        // Returns every dated log file in ordinal name order, or an empty list when the folder has
        // never been created.
        return System.IO.Directory.Exists(Directory)
            ? System.IO.Directory.GetFiles(Directory, "wujieca-*.log")
                .OrderBy(static item => item, StringComparer.Ordinal)
                .ToArray()
            : [];
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the lock, so a Write racing with shutdown sees it and drops its line
            // instead of reopening a file.
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }

    private void Write(LogLevel level, string category, string message, Exception? exception)
    {
        // The time is read once and used both for the timestamp and for the day and rollover
        // decision in Open.
        var now = _time.GetLocalNow();

        // Each line break inside the message is followed by four spaces of indent, so only entry
        // starts begin at column one with a timestamp.
        var line = new StringBuilder(message.Length + 64)
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(Label(level)).Append(' ').Append(category).Append("  ").Append(message.ReplaceLineEndings("\n    "));

        if (exception is not null)
        {
            line.Append("\n    ").Append(exception.ToString().ReplaceLineEndings("\n    "));
        }

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                var writer = Open(now);
                writer.WriteLine(line);
                // Lower levels stay buffered until a warning, a rollover, an export or Dispose
                // flushes them.
                if (level >= LogLevel.Warning)
                {
                    writer.Flush();
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // 盘满了、权限掉了：这一行丢掉就丢掉，但下一行得接着试，
                // 不能一个写失败把后面的也带走。
                _writer?.Dispose();
                // Clearing the writer makes the next Write go through Open again, so logging
                // retries instead of staying broken.
                _writer = null;
            }
        }
    }

    private StreamWriter Open(DateTimeOffset now)
    {
        var day = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        // 到点或者满了就换一份。
        if (_writer is not null && day == _day && _writer.BaseStream.Length < MaxFileBytes)
        {
            return _writer;
        }

        _writer?.Dispose();
        _writer = null;

        System.IO.Directory.CreateDirectory(Directory);

        // Part numbering restarts only on a new day; a size rollover within the same day keeps
        // _part, and the loop below moves past full parts.
        if (day != _day)
        {
            _day = day;
            _part = 0;
        }

        string path;
        // Skips parts that are already full on disk. For example, after a restart with the day's
        // base file and part 01 both at 5 MiB, _part ends at 2 and the writer opens the -02 file.
        while (true)
        {
            path = Path.Combine(Directory, _part == 0 ? $"wujieca-{day}.log" : $"wujieca-{day}-{_part:00}.log");
            if (!File.Exists(path) || new FileInfo(path).Length < MaxFileBytes)
            {
                break;
            }

            _part++;
        }

        // FileShare.ReadWrite lets the export open the file for reading while this writer still
        // holds it open.
        _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Utf8)
        {
            AutoFlush = false,
        };

        // Pruning runs after the new file exists, so the file now being written counts toward the
        // ten kept.
        RemoveOldFiles(now);

        return _writer;
    }

    private void RemoveOldFiles(DateTimeOffset now)
    {
        // With KeepDays 7 on 20260427, oldest is 20260421; any file dated before that is expired.
        var oldest = now.AddDays(-(KeepDays - 1)).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        var files = System.IO.Directory.GetFiles(Directory, "wujieca-*.log")
            .OrderBy(static item => Path.GetFileNameWithoutExtension(item), StringComparer.Ordinal).ToArray();

        // 按日期删早于七天的；剩下的再从最老的删到十份以内。
        // 文件名带日期，按名排就是按时间排，不靠 CreationTime —— 解压、
        // 复制生成的日志那些日期全不对。
        var expired = files.Where(file => string.CompareOrdinal(DayOf(file), oldest) < 0).ToArray();
        var kept = files.Except(expired).ToArray();

        // Expired files are deleted, then the oldest of the rest by name, e.g. 13 remaining files
        // lose their first 3.
        foreach (var file in expired.Concat(kept.Take(Math.Max(0, kept.Length - KeepFiles))))
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 删不掉的留到下次再删。
            }
        }
    }

    private static string DayOf(string file)
    {
        // wujieca-20260427-03.log
        var stem = Path.GetFileNameWithoutExtension(file);
        // Takes the eight characters after the fixed prefix. A name shorter than 16 characters
        // yields an empty day, which compares below any date and so counts as expired.
        return stem.Length < 16 ? string.Empty : stem.Substring(8, 8);
    }

    private static string Label(LogLevel level) => level switch
    {
        LogLevel.Critical => "严重",
        LogLevel.Error => "错误",
        LogLevel.Warning => "警告",
        LogLevel.Information => "信息",
        _ => "调试",
    };

    /// <summary>
    /// "ValriVo.Web.Remote.RemoteAccountService" → "RemoteAccountService"。
    /// 日志的主人是无界CA一个程序，不是整条命名空间。
    /// </summary>
    private static string Shorten(string category)
    {
        var dot = category.LastIndexOf('.');
        // A category that ends in a dot is kept whole, because cutting it would leave an empty
        // name.
        return dot < 0 || dot == category.Length - 1 ? category : category[(dot + 1)..];
    }

    private sealed class Category(DiagnosticLog owner, string name) : ILogger
    {
        /// <summary>
        /// Scopes are not supported; returning null means their state never appears in the log.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Debug and Trace are dropped; this is the only level filter in the provider.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // The formatter runs only after the level check, so filtered messages are never
            // formatted.
            owner.Write(logLevel, name, formatter(state, exception), exception);
        }
    }
}
