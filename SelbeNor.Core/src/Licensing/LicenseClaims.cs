namespace SelbeNor.Core.Licensing;

/// <summary>
/// What the signed token says, after its signature checks out.
/// </summary>
public sealed record LicenseClaims(
    string DeviceId,
    string CodeTag,
    DateTimeOffset IssuedAt,
    DateTimeOffset Expires);
