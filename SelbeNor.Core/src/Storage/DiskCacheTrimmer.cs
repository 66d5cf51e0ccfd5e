using System.Linq;

namespace SelbeNor.Core.Storage;

/// <summary>Bounds a cache directory by removing its least recently used files first.</summary>
public static class DiskCacheTrimmer
{
    /// <summary>Removes files matching the pattern until their total size is within the
    /// target. Failed or concurrently removed files never stop the other candidates.</summary>
    public static int Trim(string directory, string pattern, long maxBytes, long targetBytes)
    {
        // The target must lie between 0 and max. With max 100 MB and target 80 MB, a 120 MB cache
        // is cut to 80 MB, leaving room before the next trim.
        if (maxBytes < 0 || targetBytes < 0 || targetBytes > maxBytes)
            throw new ArgumentOutOfRangeException(nameof(targetBytes));

        List<FileInfo> files;
        try
        {
            if (!Directory.Exists(directory)) return 0;
            files = new DirectoryInfo(directory).EnumerateFiles(pattern, SearchOption.TopDirectoryOnly).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable directory removes nothing.
            return 0;
        }

        var entries = new List<(FileInfo File, long Length, DateTime LastWriteTimeUtc)>(files.Count);
        long total = 0;
        foreach (var file in files)
        {
            try
            {
                // A file that vanishes or cannot be read is left out of both the candidates and
                // the total.
                var length = file.Length;
                entries.Add((file, length, file.LastWriteTimeUtc));
                total += length;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        // Nothing is removed until the total exceeds max.
        if (total <= maxBytes) return 0;

        var removed = 0;
        // Oldest write time goes first. The name breaks ties so the order is the same on every
        // run.
        foreach (var entry in entries.OrderBy(entry => entry.LastWriteTimeUtc)
                     .ThenBy(entry => entry.File.Name, StringComparer.Ordinal))
        {
            if (total <= targetBytes) break;
            try
            {
                entry.File.Delete();
                // The total drops only on a successful delete, so a failure moves on to the next
                // file.
                total -= entry.Length;
                removed++;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    /// <summary>Persists a use date at most once a day.</summary>
    public static void Touch(string path, DateTime nowUtc)
    {
        try
        {
            // The write time serves as the use date. Setting it at most once a day limits disk
            // writes; a file touched 23 hours ago is left alone.
            if (nowUtc - File.GetLastWriteTimeUtc(path) > TimeSpan.FromDays(1))
                File.SetLastWriteTimeUtc(path, nowUtc);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
