namespace SelbeNor.Core.Networking;

/// <summary>A name secure DNS could not turn into an address: either the name has none, or the
/// resolver itself could not be asked.</summary>
public sealed class SecureDnsException : Exception
{
    public SecureDnsException(string message, bool notFound, Exception? inner = null)
        : base(message, inner) => NotFound = notFound;

    /// <summary>True when the name has no address; false when secure DNS is unavailable.</summary>
    public bool NotFound { get; }
}
