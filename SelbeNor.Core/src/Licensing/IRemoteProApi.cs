namespace SelbeNor.Core.Licensing;

/// <summary>The Remote Pro calls one presence pass makes, each with the device's licence token.</summary>
public interface IRemoteProApi
{
    /// <summary>Whether the server took the ping; false ends the pass.</summary>
    Task<bool> PingAsync(string? token, CancellationToken cancellationToken = default);

    /// <summary>Announces this device as the active one.</summary>
    Task ActiveDeviceAsync(string? token, RemoteProDeviceInfo device, CancellationToken cancellationToken = default);

    /// <summary>Asks for the devices active on the code.</summary>
    Task ActiveDevicesAsync(string? token, CancellationToken cancellationToken = default);

    /// <summary>Asks for the server paths the devices may share.</summary>
    Task ServerPathsAsync(string? token, bool theaterOnly = false, CancellationToken cancellationToken = default);

    /// <summary>Reports this installation as present.</summary>
    Task PresenceAsync(string? token, string installationSecret, CancellationToken cancellationToken = default);
}
