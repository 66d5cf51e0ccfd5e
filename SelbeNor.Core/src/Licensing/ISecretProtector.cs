namespace SelbeNor.Core.Licensing;

/// <summary>
/// Encrypts sealed state for this user on this machine. The library's caller hands one in; the
/// library implements none.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plainText);

    /// <summary>The plain text, or null for text this protector cannot open.</summary>
    string? Unprotect(string protectedText);
}
