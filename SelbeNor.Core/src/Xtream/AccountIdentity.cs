namespace SelbeNor.Core.Xtream;

/// <summary>
/// How the program tells one provider account from another.
/// </summary>
public static class AccountIdentity
{
    /// <summary>The key saved accounts are distinguished by.</summary>
    public static string Id(Credentials credentials) =>
        XtreamUrls.NormalizeHost(credentials.Host).ToLowerInvariant() + "|" + credentials.Username;
}
