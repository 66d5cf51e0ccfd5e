using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace SelbeNor.Core.Diagnostics;

/// <summary>
/// File diagnostics with one rule baked in: credentials never reach the disk.
///
/// Every entry passes through Scrub before it is queued, so the guarantee lives in
/// one place instead of at every call site. Scrubbing runs on the caller's thread —
/// a missed url at a call site could otherwise leak before the background writer
/// wakes up.
/// </summary>
public static class Log
{
    public const int KeepDays = 7;
    /// <summary>
    /// Once today's file passes 20 MiB (20,971,520 bytes), later entries are skipped until the date
    /// changes and a new file name is used.
    /// </summary>
    private const long MaxFileBytes = 20 * 1024 * 1024;

    /// <summary>
    /// Bounded at 10,000 entries. Write uses TryAdd, so an entry arriving while the queue is full
    /// is lost. Entries written before Start wait here, because only Start creates the consumer.
    /// </summary>
    private static readonly BlockingCollection<string> Pending = new(new ConcurrentQueue<string>(), 10_000);
    private static readonly HashSet<string> Secrets = new(StringComparer.Ordinal);
    private static readonly object SecretsLock = new();

    private static readonly Regex QueryCredentials =
        new(@"(username|password)=[^&\s""']*", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex PathCredentials =
        new(@"/(live|movie|series)/[^/\s]+/[^/\s]+/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static Thread? _writer;
    private static string? _directory;

    public static string? Directory => _directory;

    public static string? CurrentFile =>
        _directory is null ? null : Path.Combine(_directory, $"selbenor-{DateTime.Now:yyyy-MM-dd}.log");

    public static void Start(string directory)
    {
        // Only the first call takes effect. A later call with another directory is ignored.
        if (_writer is not null) return;
        _directory = directory;

        try
        {
            System.IO.Directory.CreateDirectory(directory);
            DeleteOldFiles(directory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Without a writable folder the log is simply off; the app keeps running.
        }

        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "selbenor-log" };
        _writer.Start();
    }

    /// <summary>Registers a value that must never appear in the log, in raw and
    /// URL-encoded form — credentials travel both ways.</summary>
    public static void AddSecret(string? secret)
    {
        // A one-character secret is refused, because replacing it would blank that character
        // everywhere in every entry.
        if (string.IsNullOrEmpty(secret) || secret.Length < 2) return;
        lock (SecretsLock)
        {
            Secrets.Add(secret);
            Secrets.Add(Uri.EscapeDataString(secret));
        }
    }

    public static void Info(string area, string message) => Write("INFO ", area, message, null);

    public static void Warn(string area, string message, Exception? exception = null) =>
        Write("WARN ", area, message, exception);

    public static void Error(string area, string message, Exception? exception = null) =>
        Write("ERROR", area, message, exception);

    /// <summary>Test hook: waits until queued writes have been flushed.</summary>
    public static void Flush(TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(2));
        while (Pending.Count > 0 && DateTime.UtcNow < deadline) Thread.Sleep(20);
    }

    public static string Scrub(string text)
    {
        var result = QueryCredentials.Replace(text, m => m.Groups[1].Value + "=***");
        result = PathCredentials.Replace(result, m => $"/{m.Groups[1].Value}/***/***/");
        lock (SecretsLock)
        {
            // Held while enumerating so that a concurrent AddSecret cannot change the set
            // mid-loop, which would throw.
            foreach (var secret in Secrets)
                result = result.Replace(secret, "***", StringComparison.Ordinal);
        }
        return result;
    }

    private static void Write(string level, string area, string message, Exception? exception)
    {
        var entry = new StringBuilder()
            .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"))
            .Append(' ').Append(level).Append(" [").Append(area).Append("] ").Append(message);
        if (exception is not null)
            entry.Append(Environment.NewLine).Append("    ")
                .Append(exception.ToString().Replace(Environment.NewLine, Environment.NewLine + "    "));

        // Dropped when the queue is full rather than blocking the UI thread.
        Pending.TryAdd(Scrub(entry.ToString()));
    }

    private static void WriteLoop()
    {
        foreach (var entry in Pending.GetConsumingEnumerable())
        {
            // Re-read for each entry, so writing moves to a new dated file at local midnight.
            var file = CurrentFile;
            if (file is null) continue;
            try
            {
                if (File.Exists(file) && new FileInfo(file).Length > MaxFileBytes) continue;
                File.AppendAllText(file, entry + Environment.NewLine);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A locked or full disk must never take the application down with it.
            }
        }
    }

    private static void DeleteOldFiles(string directory)
    {
        // Runs only from Start, so files age out at the next launch, not while the app is running.
        var cutoff = DateTime.Now.AddDays(-KeepDays);
        foreach (var old in System.IO.Directory.EnumerateFiles(directory, "selbenor-*.log"))
            if (File.GetLastWriteTime(old) < cutoff)
                File.Delete(old);
    }
}
