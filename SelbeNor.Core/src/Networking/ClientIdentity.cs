namespace SelbeNor.Core.Networking;

/// <summary>One complete application identity; all headers on a request must come from the same profile.</summary>
public sealed record ClientIdentity(string Id, string UserAgent);
