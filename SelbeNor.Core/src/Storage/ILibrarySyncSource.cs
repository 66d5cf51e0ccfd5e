namespace SelbeNor.Core.Storage;

/// <summary>The library the account sync carries: the caller's favourites and hidden categories.</summary>
public interface ILibrarySyncSource
{
    /// <summary>Every favourite and hidden category held now, as changes to send to a new target.</summary>
    IReadOnlyList<LibrarySyncEntry> LibraryEntries();
}
