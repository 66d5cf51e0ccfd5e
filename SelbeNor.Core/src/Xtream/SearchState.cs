namespace SelbeNor.Core.Xtream;

/// <summary>The line the search screen shows, see <see cref="SearchStatus"/>.</summary>
public enum SearchState
{
    Prompt,
    Results,
    Loading,
    Failed,
    NoMatches,
}
