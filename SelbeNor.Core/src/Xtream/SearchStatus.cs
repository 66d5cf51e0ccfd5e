namespace SelbeNor.Core.Xtream;

/// <summary>Which line the search screen shows — decided from the query being empty,
/// whether anything matched, and the lists still loading or having failed.</summary>
public static class SearchStatus
{
    /// <param name="downloading">True while a network import is in flight.</param>
    public static bool IsStillLoading(Library? snapshot, bool downloading) =>
        downloading && (snapshot is null || snapshot.Items.Count == 0);

    public static SearchState Decide(bool queryEmpty, int resultCount, bool listsLoading, bool listsFailed)
    {
        // Order matters: an empty query always prompts.
        if (queryEmpty) return SearchState.Prompt;
        // Any matches show even while lists still load.
        if (resultCount > 0) return SearchState.Results;
        if (listsLoading) return SearchState.Loading;
        // Failure is reported only once loading has finished.
        if (listsFailed) return SearchState.Failed;
        return SearchState.NoMatches;
    }
}
