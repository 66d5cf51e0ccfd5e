namespace SelbeNor.Core.Browse;

/// <summary>How a section's grid is ordered, see <see cref="LibrarySort"/>.</summary>
public enum LibraryOrder
{
    Number,
    Name,
    Added,
    Rating,
    Year,
}
