using System;
using System.Collections.Generic;

namespace SelbeNor.Core.Licensing;

/// <summary>A registered device on a Pro code.</summary>
public sealed record LicenseDevice(
    long Ref, string Name, string Platform, DateTimeOffset? LastSeen, bool Current = false);

/// <summary>
/// The body every license POST sends
/// (upstream <c>LicenseService.licensePayload()</c>, RTL-PORT-SPEC §2.4).
/// </summary>
public sealed record LicenseIdentity(
    string Code, string DeviceId, string Platform, string AppVersion);

/// <summary>
/// The 200 body of verify and deactivate (upstream <c>LicenseStatus</c>). Verify
/// answers 200 with the registered-but-revoked shape too: <see cref="Token"/> null
/// means the stored token should be dropped, not that the request failed.
/// </summary>
public sealed record LicenseReply(
    string? Token,
    LicenseDevice? Device,
    IReadOnlyList<LicenseDevice> Devices,
    int? SwapsLeft,
    int? MaxDevices,
    bool RemovedSelf);

/// <summary>A non-2xx answer, already classified into terminal or transient.</summary>
public sealed class LicenseApiException : Exception
{
    public LicenseApiException(int status, string? error, string message,
        IReadOnlyList<LicenseDevice>? devices = null, int? swapsLeft = null)
        : base(message)
    {
        // EndsPro reads these fields. A 410 ends Pro whatever the error, while 403 and 404 end it
        // only with those exact, case-sensitive error strings. A 403 device_limit keeps Pro.
        Status = status;
        Error = error;
        // Null becomes an empty list, so Devices is never null.
        Devices = devices ?? Array.Empty<LicenseDevice>();
        SwapsLeft = swapsLeft;
    }

    /// <summary>The HTTP status; 0 when no response arrived at all.</summary>
    public int Status { get; }

    /// <summary>The server's <c>error</c> discriminator, when present.</summary>
    public string? Error { get; }

    /// <summary>Registered devices on a 403 <c>device_limit</c>, for the same sheet.</summary>
    public IReadOnlyList<LicenseDevice> Devices { get; }

    /// <summary>Remaining monthly swaps on a 429, for the same sheet's copy.</summary>
    public int? SwapsLeft { get; }

    /// <summary>
    /// True for the exactly-three answers that end Pro (upstream
    /// <c>LicenseService.IsTerminal</c>): the code is gone, switched off, or was
    /// replaced on another device. Anything else - offline, rate limiting, a
    /// server problem - leaves a signed-in viewer signed in.
    /// </summary>
    public bool EndsPro => Status == 410
        || (Status == 403 && Error == "code_disabled")
        || (Status == 404 && Error == "invalid_code");
}

/// <summary>
/// No answer about the code arrived - no connection, a timeout, or a DNS failure -
/// which is the only reply allowed to leave the signed-in state alone (upstream
/// <c>LicenseService.UnreachableException</c>). Where <see cref="LicenseApiException"/>
/// carries an HTTP status, swallowing this cannot be mistaken for a real answer:
/// an errored task rather than a 200 with a null token.
/// </summary>
public sealed class LicenseUnreachableException : Exception
{
    /// <summary>
    /// The underlying network failure is kept as the inner exception. There is no status or error
    /// code to classify.
    /// </summary>
    public LicenseUnreachableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
