namespace SelbeNor.Core.Browse;

/// <summary>What the Library page is showing of one section.</summary>
public sealed record LibraryChoice(LibraryOrder Order, string Genre);
