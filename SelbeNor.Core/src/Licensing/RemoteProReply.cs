namespace SelbeNor.Core.Licensing;

/// <summary>A decoded device-grant presence answer holding its spent code in memory only.</summary>
public sealed record RemoteProReply(string Grant, string? Code, LicenseReply? License);
