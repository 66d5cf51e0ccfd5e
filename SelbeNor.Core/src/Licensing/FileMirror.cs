using System.IO;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// Keeps a byte-for-byte copy of sealed state in a file of its own.
/// </summary>
public sealed class FileMirror : IStateMirror
{
    public FileMirror(string path)
    {
        Path = path;
    }

    public string Path { get; }

    public string? Read()
    {
        try
        {
            // A missing or unreadable file reads as null, which SealedStore counts as nothing held
            // in this place.
            return File.Exists(Path) ? File.ReadAllText(Path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Write(string value)
    {
        // For a bare file name this is empty and the current folder is used as is.
        var folder = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Whole and then a rename, so a kill part way through cannot leave a file that is neither the
        // old one nor the new one.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, value);
        File.Move(tmp, Path, overwrite: true);
    }
}
