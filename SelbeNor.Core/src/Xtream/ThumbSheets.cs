using System.Text.Json;

namespace SelbeNor.Core.Xtream;

// Thumbnail sprite sheets a panel may send under `thumbs`: the interval between frames, the
// uniform cell size, the grid, and the URL of every sheet. This parses that object and turns a
// playback position into a sheet, a cell rectangle and that frame's media time.
public sealed record ThumbSheets(
    double IntervalSeconds, int Width, int Height, int Columns, int Rows,
    IReadOnlyList<string> Sheets)
{
    // Bounds that refuse values with no meaning: one cell may not be larger than MaxCellPx in
    // either direction, a grid not wider or taller than MaxGrid cells, one sheet not larger
    // than MaxSheetPx in either direction, and no more than MaxSheets sheets are kept.
    public const int MaxCellPx = 1024;
    public const int MaxGrid = 64;
    public const int MaxSheets = 2000;
    public const int MaxSheetPx = 8192;

    public int FramesPerSheet => Columns * Rows;
    /// <summary>
    /// With 3 sheets of 5 x 5 cells, frames run 0 to 74. Parse caps this at 2000 x 64 x 64, which
    /// fits an int.
    /// </summary>
    public int LastFrame => Sheets.Count * FramesPerSheet - 1;
    public int SheetWidth => Columns * Width;
    public int SheetHeight => Rows * Height;

    // Frame i is the trailer's frame starting at i x IntervalSeconds; a position past the
    // duration clamps to the last real frame, a negative one to the first.
    public int FrameIndex(long positionMs, long durationMs)
    {
        long position = Math.Max(0, positionMs);
        if (durationMs > 0)
        {
            // A position equal to the duration still lands inside it. A duration of zero or less
            // counts as unknown, so only LastFrame bounds the frame.
            position = Math.Min(position, durationMs - 1);
        }
        // Math.Max keeps the upper bound at 0 or more when there are no sheets, which Math.Clamp
        // requires. Example: a 10 s interval at 25,000 ms gives frame 2.
        return (int)Math.Clamp(
            (long)Math.Floor(position / 1000.0 / IntervalSeconds), 0L, Math.Max(0, LastFrame));
    }

    public int SheetIndex(int frame) => Math.Max(0, frame) / FramesPerSheet;

    // Frame position within its sheet: left to right, top to bottom.
    public (int X, int Y, int Width, int Height) Cell(int frame)
    {
        int inSheet = Math.Max(0, frame) % FramesPerSheet;
        // Example: with 5 x 5 cells of 160 x 90, frame 31 is cell 6 of sheet 1, at X 160, Y 90.
        return (inSheet % Columns * Width, inSheet / Columns * Height, Width, Height);
    }

    // The same cell as fractions of SheetWidth x SheetHeight.
    public (double X, double Y, double Width, double Height) RelativeCell(int frame)
    {
        (int cellX, int cellY, int cellWidth, int cellHeight) = Cell(frame);
        // Fractions stay valid when the sheet image is drawn at a size other than its pixel size.
        return ((double)cellX / SheetWidth, (double)cellY / SheetHeight,
            (double)cellWidth / SheetWidth, (double)cellHeight / SheetHeight);
    }

    /// <summary>
    /// Example: frame 3 at a 2.5 s interval starts at 7500 ms.
    /// </summary>
    public long FrameTimeMs(int frame) =>
        (long)Math.Round(Math.Max(0, frame) * IntervalSeconds * 1000.0);

    // Sheet URLs are root-relative and joined to the base URL; a base without a scheme
    // is taken as http.
    public string? SheetUrl(string? baseUrl, int sheet)
    {
        if (sheet < 0 || sheet >= Sheets.Count)
        {
            return null;
        }
        // Every stored sheet path starts with a slash, so the base's trailing slash is dropped and
        // the join never doubles it.
        string root = (baseUrl ?? "").Trim().TrimEnd('/');
        if (root.Length == 0)
        {
            return null;
        }
        if (!root.Contains("://", StringComparison.Ordinal))
        {
            root = "http://" + root;
        }
        return root + Sheets[sheet];
    }

    public static ThumbSheets? FromInfo(JsonElement info)
    {
        if (info.ValueKind == JsonValueKind.Object
            && info.TryGetProperty("thumbs", out JsonElement thumbs))
        {
            return Parse(thumbs);
        }
        return null;
    }

    public static ThumbSheets? Parse(JsonElement thumbs)
    {
        if (thumbs.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        double interval = Number(thumbs, "interval");
        int width = Whole(Number(thumbs, "width"));
        int height = Whole(Number(thumbs, "height"));
        int columns = Whole(Number(thumbs, "columns"));
        int rows = Whole(Number(thumbs, "rows"));
        // A missing or unreadable interval is NaN, and !(interval > 0) refuses it along with zero
        // and negatives.
        if (!(interval > 0) || !double.IsFinite(interval) || interval > 3600)
        {
            return null;
        }
        if (width <= 0 || width > MaxCellPx || height <= 0 || height > MaxCellPx
            || columns <= 0 || columns > MaxGrid || rows <= 0 || rows > MaxGrid)
        {
            return null;
        }
        // Each product is at most 64 x 1024, so it cannot overflow. Example: 64 columns of 160 px
        // make 10240 and are refused.
        if (columns * width > MaxSheetPx || rows * height > MaxSheetPx)
        {
            return null;
        }
        if (!thumbs.TryGetProperty("sheets", out JsonElement sheets)
            || sheets.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var urls = new List<string>();
        foreach (JsonElement element in sheets.EnumerateArray())
        {
            // Entries past MaxSheets are dropped unread and do not refuse the object.
            if (urls.Count >= MaxSheets)
            {
                break;
            }
            // Only a root-relative resource is usable - the caller joins it to its own base
            // URL; an absolute, protocol-relative or traversing entry from a hostile panel
            // could send the preview anywhere.
            string url = element.ValueKind == JsonValueKind.String
                ? (element.GetString() ?? "").Trim()
                : "";
            // One bad entry refuses the whole object, not just that sheet.
            if (url.Length == 0 || url.Contains("://", StringComparison.Ordinal)
                || url.StartsWith("//", StringComparison.Ordinal) || url.Contains('\\')
                || url.Any(char.IsControl))
            {
                return null;
            }
            // A leading slash is added so SheetUrl can append the path straight to the base.
            urls.Add(url.StartsWith('/') ? url : "/" + url);
        }
        // An empty sheets array counts as no thumbnails.
        return urls.Count == 0 ? null : new ThumbSheets(interval, width, height, columns, rows, urls);
    }

    // NaN, infinities, negatives and values past int.MaxValue give -1; fractions are truncated.
    private static int Whole(double value) =>
        double.IsFinite(value) && value >= 0 && value <= int.MaxValue ? (int)value : -1;

    // Xtream panels send their numbers as either JSON numbers or strings; NaN when missing.
    private static double Number(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out JsonElement value))
        {
            return double.NaN;
        }
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetDouble(out double number) ? number : double.NaN;
        }
        if (value.ValueKind == JsonValueKind.String)
        {
            // Invariant culture reads "2.5" the same under any system locale. Float allows a sign,
            // a decimal point and an exponent, but not thousands separators.
            return double.TryParse(value.GetString()?.Trim(),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double number)
                ? number : double.NaN;
        }
        return double.NaN;
    }
}
