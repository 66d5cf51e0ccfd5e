namespace SelbeNor.Core.Xtream;

/// <summary>
/// One connection whose catalogue is shown together with the active one's.
///
/// The active connection uses the empty string as its <see cref="Id"/>.
/// </summary>
public sealed record CatalogSource(string Id, string Label, Credentials Credentials);
