using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelbeNor.Core.Xtream;

namespace SelbeNor.Core.Storage;

/// <summary>One change of the library: a favourite by id, or a hidden category by
/// content type and name.</summary>
public sealed class LibrarySyncEntry
{
    public const string FavoriteKind = "favorite";
    public const string HiddenKind = "hidden";

    public string Kind { get; set; } = FavoriteKind;
    public string Type { get; set; } = "movie";
    public int Id { get; set; }
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>The item's image address.</summary>
    public string ImageUrl { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public string Extension { get; set; } = "";
    public long UpdatedAt { get; set; }
    public bool Deleted { get; set; }

    /// <summary>What names the one item or category this change concerns.</summary>
    [JsonIgnore]
    public string Key => KeyOf(Kind, Type, Kind == FavoriteKind ? Id.ToString(CultureInfo.InvariantCulture) : Category);
    /// <summary>
    /// For example "favorite:movie:42" or "hidden:live:News". A hidden category is keyed by name,
    /// and its Id plays no part.
    /// </summary>
    public static string KeyOf(string kind, string type, string id) => kind + ':' + type + ':' + id;

    /// <summary>Whether the change is well formed. A hidden category needs a name of 1
    /// to 200 characters.</summary>
    [JsonIgnore]
    public bool IsValid =>
        UpdatedAt > 0 &&
        Type is "movie" or "series" or "live" &&
        Kind switch { FavoriteKind => Id > 0, HiddenKind => Category.Length is >= 1 and <= 200, _ => false } &&
        // Display strings must not be null.
        Title is not null && ImageUrl is not null && CategoryId is not null && Extension is not null;

    /// <summary>
    /// A deleted favourite is built with empty display strings whatever is passed in.
    /// </summary>
    public static LibrarySyncEntry Favorite(ContentType type, int id, long updatedAt, bool deleted,
                                            string title = "", string imageUrl = "", string categoryId = "",
                                            string extension = "") => new()
        {
            Kind = FavoriteKind,
            Type = TypeName(type),
            Id = id,
            // A removal carries no display strings.
            Title = deleted ? "" : title ?? "",
            ImageUrl = deleted ? "" : imageUrl ?? "",
            CategoryId = deleted ? "" : categoryId ?? "",
            Extension = deleted ? "" : extension ?? "",
            UpdatedAt = updatedAt,
            Deleted = deleted
        };

    /// <summary>
    /// A null category becomes empty, which then fails IsValid.
    /// </summary>
    public static LibrarySyncEntry Hidden(ContentType type, string category, long updatedAt, bool deleted) => new()
    {
        Kind = HiddenKind, Type = TypeName(type), Category = category ?? "",
        UpdatedAt = updatedAt, Deleted = deleted
    };

    /// <summary>The content type the change concerns; null for an unknown name.</summary>
    public static ContentType? ContentTypeOf(string type) => type switch
    {
        "live" => ContentType.Live,
        "movie" => ContentType.Movie,
        "series" => ContentType.Series,
        _ => null
    };

    /// <summary>
    /// Every type other than Live and Movie travels as "series".
    /// </summary>
    public static string TypeName(ContentType type) => type switch
    {
        ContentType.Live => "live",
        ContentType.Movie => "movie",
        _ => "series"
    };

    /// <summary>
    /// A shallow copy. Every member is a value type or a string, so the copy changes independently.
    /// </summary>
    internal LibrarySyncEntry Clone() => (LibrarySyncEntry)MemberwiseClone();

    /// <summary>The wire form one entry travels in. Favourites are named by id, hidden
    /// categories by name.</summary>
    internal Dictionary<string, object?> ToWire(string password)
    {
        var body = new Dictionary<string, object?>
        {
            ["kind"] = Kind, ["type"] = Type,
        };
        // A favourite carries only its id and a hidden category only its name, matching Key.
        if (Kind == FavoriteKind) body["id"] = Id;
        else body["category"] = Category;
        body["updatedAt"] = UpdatedAt;
        body["deleted"] = Deleted;
        // The strings only ride a favourite that is kept, and only those that are filled.
        if (Kind == FavoriteKind && !Deleted)
        {
            if (Title.Length > 0) body["title"] = Title;
            // The image address passes through CentralImageUrl with the password. An empty result
            // is left out.
            var image = AccountWatchSync.CentralImageUrl(ImageUrl, password);
            if (image.Length > 0) body["imageUrl"] = image;
            if (CategoryId.Length > 0) body["categoryId"] = CategoryId;
            if (Extension.Length > 0) body["extension"] = Extension;
        }
        return body;
    }

    /// <summary>A valid entry out of wire JSON; null for one that is not: a missing or
    /// wrongly typed required property, an unknown kind, or an entry that fails
    /// IsValid.</summary>
    internal static LibrarySyncEntry? FromWire(JsonElement entry)
    {
        if (entry.ValueKind != JsonValueKind.Object) return null;
        var kind = Text(entry, "kind");
        // An unknown or missing kind is rejected before anything else is read.
        if (kind is not (FavoriteKind or HiddenKind)) return null;
        var value = new LibrarySyncEntry
        {
            Kind = kind,
            Type = Text(entry, "type") ?? "",
        };
        if (!entry.TryGetProperty("updatedAt", out var updatedAt) ||
            updatedAt.ValueKind != JsonValueKind.Number || !updatedAt.TryGetInt64(out var at)) return null;
        value.UpdatedAt = at;
        // Only a literal true marks a removal. A string "true" or the number 1 does not.
        value.Deleted = entry.TryGetProperty("deleted", out var deleted) && deleted.ValueKind == JsonValueKind.True;
        if (kind == FavoriteKind)
        {
            if (!entry.TryGetProperty("id", out var id) ||
                id.ValueKind != JsonValueKind.Number || !id.TryGetInt32(out var identifier)) return null;
            value.Id = identifier;
            value.Title = Text(entry, "title") ?? "";
            value.ImageUrl = Text(entry, "imageUrl") ?? "";
            value.CategoryId = Text(entry, "categoryId") ?? "";
            value.Extension = Text(entry, "extension") ?? "";
        }
        else if (entry.TryGetProperty("category", out var category))
        {
            // A numeric name is kept as its text; any other kind of value leaves it empty.
            value.Category = category.ValueKind switch
            {
                JsonValueKind.String => category.GetString() ?? "",
                JsonValueKind.Number => category.GetRawText(),
                _ => ""
            };
        }
        // This also rejects a time of zero or less, an unknown type, and a hidden category that is
        // empty or longer than 200 characters.
        return value.IsValid ? value : null;
    }

    /// <summary>
    /// Null for a missing property or one that is not a string.
    /// </summary>
    private static string? Text(JsonElement entry, string name) =>
        entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
