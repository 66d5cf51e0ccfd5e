namespace SelbeNor.Core.Licensing;

/// <summary>What one licence check came to.</summary>
public enum LicenseCheckResult
{
    /// <summary>No code is stored, so nothing was asked.</summary>
    NoCode,
    Active,
    /// <summary>The server ended the licence; the local one is dropped.</summary>
    Ended,
    /// <summary>No usable answer; the stored licence is kept.</summary>
    Unreachable,
}
