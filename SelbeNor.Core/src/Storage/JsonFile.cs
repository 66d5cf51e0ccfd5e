using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelbeNor.Core.Storage;

/// <summary>Reads and writes single-file JSON stores.</summary>
public static class JsonFile
{
    /// <summary>Shared on-disk options: not indented, enums as strings.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Returns the value at this path, or the type's default when the file is
    /// missing or unreadable.</summary>
    public static T? Read<T>(string path)
    {
        try
        {
            if (!File.Exists(path)) return default;
            using var stream = File.OpenRead(path);
            // A file holding JSON null also yields the default.
            return JsonSerializer.Deserialize<T>(stream, Options);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return default;
        }
    }

    /// <summary>Writes the value to this path through a temporary file and one move.</summary>
    public static void Write<T>(string path, T value)
    {
        // The full path guarantees a directory name even for a bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits beside the target, so the move stays within one directory.
        var temporary = path + ".tmp";
        // The stream is closed before the move.
        using (var stream = File.Create(temporary))
            JsonSerializer.Serialize(stream, value, Options);
        // Overwriting in one move means a reader sees the old file or the new one, never a
        // half-written one.
        File.Move(temporary, path, true);
    }
}
