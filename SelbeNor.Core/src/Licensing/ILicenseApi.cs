namespace SelbeNor.Core.Licensing;

/// <summary>The licence server's calls for one code on one device.</summary>
public interface ILicenseApi
{
    /// <summary>Set once the server said this code has no Remote Pro, so the app stops offering it.</summary>
    bool RemoteProUnavailable { get; set; }

    Task<LicenseReply> ActivateAsync(
        LicenseIdentity identity, string? deviceName, long? replaceRef,
        CancellationToken cancellationToken = default);

    Task<LicenseReply> CheckAsync(LicenseIdentity identity, CancellationToken cancellationToken = default);

    Task<LicenseReply> RemoveDeviceAsync(
        LicenseIdentity identity, long deviceRef, CancellationToken cancellationToken = default);

    Task<LicenseReply> RenameDeviceAsync(
        LicenseIdentity identity, long deviceRef, string name, CancellationToken cancellationToken = default);
}
