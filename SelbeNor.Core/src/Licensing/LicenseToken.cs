using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelbeNor.Core.Licensing;

/// <summary>Opens a signed license on the device, and says nothing about one that will not stand up.</summary>
public static class LicenseToken
{
    /// <summary>The signing key's identity, which a token's header must name.</summary>
    public const string KeyId = "selbenor-license-2026-a";

    /// The longest lifetime a license may be issued for.
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Checked before any splitting or decoding, so an oversized string is refused without base64
    /// or JSON work.
    /// </summary>
    private const int MaxTokenLength = 4096;

    /// <summary>Either the license these exact bytes say it is, or a failure, with no partial result
    /// to mistake for one.</summary>
    public static LicenseClaims Verify(string token, string deviceId, string normalizedCode, DateTimeOffset now) =>
        Verify(token, deviceId, normalizedCode, now, key: null);

    /// <summary>The overload that names the key rather than trusting the bundled one.</summary>
    internal static LicenseClaims Verify(
        string token, string deviceId, string normalizedCode, DateTimeOffset now, RSA? key)
    {
        var claims = Read(token, deviceId, normalizedCode, key);
        // An expiry equal to now already counts as run out. Expiry is the only check Read leaves
        // to its callers.
        if (claims.Expires <= now) throw Invalid();
        return claims;
    }

    /// <summary>Either the license these exact bytes say it is, or <c>null</c> for a failure, with no
    /// partial result to mistake for one.</summary>
    public static LicenseClaims? TryVerify(
        string token, string deviceId, string normalizedCode, DateTimeOffset now, RSA? key = null)
    {
        var claims = TryRead(token, deviceId, normalizedCode, key);
        // Same rule as Verify: an expiry equal to now gives null, as does any failure TryRead
        // already turned into null.
        return claims is not null && claims.Expires > now ? claims : null;
    }

    /// <summary>Says what a license signs for without asking whether it has run out, or <c>null</c>
    /// when it does not stand up.</summary>
    public static LicenseClaims? TryRead(string token, string deviceId, string normalizedCode, RSA? key = null)
    {
        // A null or empty token or code answers null before any key is loaded. An empty deviceId
        // gets as far as ReadWith, and the failure there is caught below.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(normalizedCode))
        {
            return null;
        }

        try
        {
            return Read(token, deviceId, normalizedCode, key);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or FormatException
                                      or CryptographicException or KeyNotFoundException or ArgumentException)
        {
            return null;
        }
    }

    private static LicenseClaims Read(string token, string deviceId, string normalizedCode, RSA? key)
    {
        if (key is not null)
        {
            return ReadWith(token, deviceId, normalizedCode, key);
        }

        // The bundled key is imported again and disposed on every call. Only the PEM bytes are
        // cached.
        using var bundled = RSA.Create();
        bundled.ImportFromPem(Encoding.ASCII.GetString(PublicKeyPem.Value));
        return ReadWith(token, deviceId, normalizedCode, bundled);
    }

    private static LicenseClaims ReadWith(string token, string deviceId, string normalizedCode, RSA key)
    {
        // Repeated here because Verify reaches this point without TryRead's guard.
        if (string.IsNullOrEmpty(token) || token.Length > MaxTokenLength
            || string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(normalizedCode))
        {
            throw Invalid();
        }

        // Header, claims and signature. A missing or extra dot gives a count other than three.
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            throw Invalid();
        }


        var headerBytes = Decode(parts[0]);
        var claimBytes = Decode(parts[1]);
        var signature = Decode(parts[2]);

        using (var header = Parse(headerBytes))
        {
            var head = header.RootElement;
            // A key the token offers or points at (jku, jwk, x5u) is refused rather than ignored,
            // and so is any crit list, which this code never honours.
            if (Text(head, "alg") != "RS256" || Text(head, "kid") != KeyId
                || head.TryGetProperty("crit", out _) || head.TryGetProperty("jku", out _)
                || head.TryGetProperty("jwk", out _) || head.TryGetProperty("x5u", out _))
            {
                throw Invalid();
            }
        }

        // RS256 over the two encoded parts exactly as received; any other "alg" was already refused
        // by the header check above.
        if (key.KeySize < 2048 || signature.Length != key.KeySize / 8
            || !key.VerifyData(
                Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), signature,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw Invalid();
        }

        // Only a signed document is parsed for its claims, and a duplicate member is refused outright.
        using var document = Parse(claimBytes);
        var claims = document.RootElement;

        // Each of these throws Invalid when the member is missing or of the wrong JSON kind, so a
        // token lacking one fails whole.
        var issued = Number(claims, "iat");
        var expires = Number(claims, "exp");
        var bound = Text(claims, "sub");
        var code = Text(claims, "code");
        // The code claim is matched in fixed time against the tag of the normalised code, not
        // against the code itself. For example, iat 1767225600 (the Epoch) allows an exp of at
        // most 1767830400, which is 604800 seconds later. An nbf, when present, may not be later
        // than iat.
        if (Number(claims, "v") != 1 || Text(claims, "plan") != "pro" || bound != deviceId ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(code), Encoding.ASCII.GetBytes(LicenseCode.Tag(normalizedCode))) ||
            issued < Epoch.ToUnixTimeSeconds() || expires <= issued ||
            expires - issued > (long)MaxLifetime.TotalSeconds ||
            (claims.TryGetProperty("nbf", out _) && Number(claims, "nbf") > issued))
        {
            throw Invalid();
        }

        // Both times come back in whole seconds.
        return new LicenseClaims(bound, code,
            DateTimeOffset.FromUnixTimeSeconds(issued), DateTimeOffset.FromUnixTimeSeconds(expires));
    }

    private static byte[] Decode(string part)
    {
        // Only the URL-safe base64 alphabet is accepted. '=' counts as foreign, so a padded part
        // is refused.
        if (part.Length == 0 || part.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
        {
            throw Invalid();
        }

        var b64 = part.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. A 22-character part gets "==". A 21-character part gets
        // "===", which FromBase64String rejects.
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            throw Invalid();
        }
    }

    private static JsonDocument Parse(byte[] bytes)
    {
        JsonDocument document;
        try
        {
            // MaxDepth bounds nesting. The member checks below apply to header and claims alike.
            document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 24 });
        }
        catch (JsonException)
        {
            throw Invalid();
        }

        try
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }

            // JsonDocument accepts a repeated name, and TryGetProperty would then settle on just
            // one copy. Only top-level names are checked.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var member in document.RootElement.EnumerateObject())
            {
                if (!names.Add(member.Name))
                {
                    throw Invalid();
                }
            }

            return document;
        }
        catch
        {
            // The caller owns the document only once it is returned, so it is disposed on any
            // failure here.
            document.Dispose();
            throw;
        }
    }

    private static string Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()!
            : throw Invalid();

    /// <summary>
    /// Fractions and values outside the long range fail TryGetInt64 and so fail here.
    /// </summary>
    private static long Number(JsonElement value, string name) =>
        value.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out var number)
            ? number
            : throw Invalid();

    // Every failure of every sort answers with this one value, so the message does not say which
    // check failed.
    private static InvalidDataException Invalid() =>
        new("The license token could not be verified.");

    /// <summary>
    /// Read once per process, on the first call that comes without a key.
    /// </summary>
    private static readonly Lazy<byte[]> PublicKeyPem = new(() =>
    {
        using var stream = typeof(LicenseToken).Assembly.GetManifestResourceStream("license-public-key.pem")!;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    });

    // The earliest issue time a license may carry, in whole seconds like the rest of the claims.
    private static readonly DateTimeOffset Epoch = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
}
