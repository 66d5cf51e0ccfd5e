namespace SelbeNor.Core.Licensing;

/// <summary>How this device presents itself to Remote Pro.</summary>
public sealed class RemoteProDeviceInfo
{
    public string DisplayName { get; set; } = "";
    public string Platform { get; set; } = "";
    /// <summary>The public reference derived from the presence secret.</summary>
    public string DeviceRef { get; set; } = "";
    public string SharedKey { get; set; } = "";
}
