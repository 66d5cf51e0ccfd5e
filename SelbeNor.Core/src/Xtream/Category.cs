/*
 * A category pairs an id and display name, with Source defaulting to empty until merging sets it.
 */
namespace SelbeNor.Core.Xtream;

public sealed record Category(string Id, string Name)
{
    public string Source { get; init; } = "";
}
