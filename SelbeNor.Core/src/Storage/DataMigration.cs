namespace SelbeNor.Core.Storage;

/// <summary>One-time copy of store files from earlier data directories.</summary>
public static class DataMigration
{
    private static readonly string[] Files =
        ["settings.json", "session.json", "progress.json", "login.json", "favorites.json", "library-preferences.json", "client-identities.json"];

    /// <summary>Copies files in Files that do not exist at the destination. A marker file
    /// records that this has run, so files deleted since never come back.</summary>
    public static void CopyMissing(string destination, IEnumerable<string> previousDirectories)
    {
        Directory.CreateDirectory(destination);
        var marker = Path.Combine(destination, MarkerName);
        // Once the marker exists, nothing is copied again, even for files that have since gone.
        if (File.Exists(marker)) return;
        foreach (var directory in previousDirectories)
        {
            // The destination itself is skipped even when listed. Paths are compared ignoring
            // case.
            if (!Directory.Exists(directory) || Path.GetFullPath(directory).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var name in Files)
            {
                var source = Path.Combine(directory, name);
                var target = Path.Combine(destination, name);
                // Existing files are never overwritten, so the earliest directory in the list that
                // has a file supplies it.
                if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target);
            }
        }
        // The marker is written last. A failure partway leaves it absent, and the next run tries
        // again.
        File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
    }

    private const string MarkerName = ".migration-complete";
}
