using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelbeNor.Core.Storage;

namespace SelbeNor.Core.Licensing;

/// <summary>What the places kept of one sealed value between them.</summary>
public sealed record SealedRead(
    /// <summary>Every value that opened with a valid seal.</summary>
    IReadOnlyList<string> Valid,
    /// <summary>Some of them were unsigned or the wrong shape.</summary>
    bool Tampered,
    /// <summary>Whether any place had anything to say about the value at all, which is what tells
    /// "never held one" apart from "held one that nothing still vouches for".</summary>
    bool Present);

/// <summary>
/// Seals one value into several places. The envelope carries its own purpose, and the mac is keyed
/// by purpose and device, so a copy under another name or from another device does not open, and the
/// mac is compared in fixed time.
/// </summary>
public sealed class SealedStore
{
    /// <summary>
    /// Text without this prefix never reaches the protector and counts as tampered.
    /// </summary>
    private const string Prefix = "S1:";

    private readonly ISecretProtector _protector;
    private readonly string _purpose;
    private readonly byte[] _macKey;
    private readonly IStateMirror[] _mirrors;

    public SealedStore(ISecretProtector protector, string purpose, string deviceId, params IStateMirror[] mirrors)
    {
        // With no places, a write would go nowhere and every read would look like "never held
        // one".
        if (mirrors.Length == 0)
        {
            throw new ArgumentException("A sealed store needs at least one place to keep its state.", nameof(mirrors));
        }

        _protector = protector;
        _purpose = purpose;
        // Derived from purpose and device, so the same payload sealed for another purpose or
        // device carries a different mac.
        _macKey = SHA256.HashData(Encoding.UTF8.GetBytes($"SELBENOR.seal.v1|{purpose}|{deviceId}"));
        _mirrors = mirrors;
    }

    public SealedRead Read()
    {
        var valid = new List<string>();
        var tampered = false;
        var present = false;
        foreach (var mirror in _mirrors)
        {
            var sealed_ = mirror.Read();
            // Null or empty means absent, not tampered.
            if (string.IsNullOrEmpty(sealed_))
            {
                continue;
            }

            present = true;
            // Every place is opened, and all values that open are returned. Choosing among them is
            // left to the caller.
            var opened = Unseal(sealed_);
            if (opened is null)
            {
                tampered = true;
            }
            else
            {
                valid.Add(opened);
            }
        }

        return new SealedRead(valid, tampered, present);
    }

    /// <summary>
    /// Seals into every place. A place that fails to take it is skipped and left to the others.
    /// </summary>
    public void Write(string payload)
    {
        // Sealed once, so every place receives identical text.
        var sealed_ = Seal(payload);
        foreach (var mirror in _mirrors)
        {
            try
            {
                // Any other exception type propagates and leaves the remaining places unwritten.
                mirror.Write(sealed_);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException)
            {
                // Left to the places that did take it.
            }
        }
    }

    internal string Seal(string payload)
    {
        var envelope = JsonSerializer.Serialize(
            new Envelope { Version = 1, Purpose = _purpose, Payload = payload, Signature = Mac(payload) });
        return Prefix + _protector.Protect(envelope);
    }

    internal string? Unseal(string text)
    {
        // The trim tolerates whitespace or a trailing newline around the stored text. A null from
        // Unprotect counts as a failed seal.
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || _protector.Unprotect(text[Prefix.Length..].Trim()) is not { } envelope)
        {
            return null;
        }

        try
        {
            var o = JsonSerializer.Deserialize<Envelope>(envelope);
            // The purpose is checked both here and inside the mac. Version 1 is the only one
            // accepted.
            if (o is null || o.Version != 1 || o.Payload is null || o.Signature is null || o.Purpose != _purpose)
            {
                return null;
            }

            // Both sides are uppercase hex. A signature of a different length compares false.
            var expected = Encoding.ASCII.GetBytes(Mac(o.Payload));
            var found = Encoding.ASCII.GetBytes(o.Signature);
            return CryptographicOperations.FixedTimeEquals(expected, found) ? o.Payload : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private string Mac(string payload) =>
        Convert.ToHexString(HMACSHA256.HashData(_macKey, Encoding.UTF8.GetBytes($"1|{_purpose}|{payload}")));

    private sealed class Envelope
    {
        [JsonPropertyName("V")]
        public int Version { get; set; }

        [JsonPropertyName("P")]
        public string? Purpose { get; set; }

        [JsonPropertyName("D")]
        public string? Payload { get; set; }

        [JsonPropertyName("M")]
        public string? Signature { get; set; }
    }
}
