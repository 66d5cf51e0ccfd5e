/*
 * Turns relative entries from an install manifest into absolute paths that must stay inside the
 * install folder and cannot pass through symbolic links or junctions, and reads, writes and
 * deletes those entries. The manifest is a JSON array of forward-slash relative paths, and both
 * reading and writing check every entry with SafePath first, so one invalid entry makes the whole
 * call throw.
 */
using System.IO;
using System.Text.Json;

namespace SelbeNor.Shared;

/// <summary>Safe manifest handling for owned installation files only.</summary>
internal static class OwnedInstallation {
    public const string ManifestName = "selbenor-install-manifest.json";

    public static string SafePath(string directory, string relative) {
        // The colon test also rejects drive-relative forms such as "C:x" that Path.IsPathRooted
        // lets through.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':')) throw new InvalidDataException("The package contains an invalid path.");
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The separator after root stops a sibling folder from matching: for root C:\App,
        // "..\App2\x" resolves to C:\App2\x and is rejected.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The package path is outside the install folder.");
        // Checks each existing ancestor from the file's folder up to and including the root;
        // folders that do not exist yet are allowed.
        for (var current = Path.GetDirectoryName(full); current is not null; current = Path.GetDirectoryName(current)) {
            if (Directory.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Install paths cannot pass through a symbolic link or junction.");
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) break;
        }
        if (File.Exists(full) && File.GetAttributes(full).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Install files cannot be symbolic links.");
        return full;
    }

    /// <summary>
    /// For example, "libvlc\a.dll" becomes "libvlc/a.dll".
    /// </summary>
    public static string Normalize(string relative) => relative.Replace('\\', '/');

    public static IReadOnlyList<string> ReadFiles(string directory) {
        var manifest = SafePath(directory, ManifestName);
        if (!File.Exists(manifest)) return Array.Empty<string>();
        // A manifest whose JSON is the literal null is treated as an empty list.
        var files = JsonSerializer.Deserialize<string[]>(File.ReadAllText(manifest)) ?? Array.Empty<string>();
        foreach (var file in files) _ = SafePath(directory, file);
        return files.Select(Normalize).ToArray();
    }

    public static void WriteFiles(string directory, IEnumerable<string> files) {
        // Entries that differ only in case or slash direction collapse into one before sorting.
        var values = files.Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
        foreach (var file in values) _ = SafePath(directory, file);
        File.WriteAllText(SafePath(directory, ManifestName), JsonSerializer.Serialize(values));
    }

    public static void DeleteFiles(string directory, IEnumerable<string> files) {
        foreach (var file in files) File.Delete(SafePath(directory, file));
    }
}
