using System.Security.Cryptography;
using System.Text;

namespace SelbeNor.Core.Licensing;

/// <summary>
/// The stable, non-reversible device token sent with every license call. Derived from the
/// machine GUID already owned by the credential store, with a fixed domain-separation tag,
/// so it identifies the install without exposing the GUID itself.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// The same GUID always gives the same token: 64 lowercase hex characters.
    /// </summary>
    public static string FromMachineGuid(string machineGuid)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid + "SELBENOR"))).ToLowerInvariant();
}
