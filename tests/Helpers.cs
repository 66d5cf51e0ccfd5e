using System.Text;
using SelbeNor.Core.Licensing;

namespace SelbeNor.Tests;

/// <summary>What the app hands the library to keep sealed state private: here a reversible wrapping
/// that refuses text it did not make.</summary>
public sealed class TestProtector : ISecretProtector
{
    private const string Mark = "test:";
    public string Protect(string plainText) => Mark + Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
    public string? Unprotect(string protectedText)
    {
        if (!protectedText.StartsWith(Mark, StringComparison.Ordinal)) return null;
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(protectedText[Mark.Length..])); }
        catch (FormatException) { return null; }
    }
}

/// <summary>Sends every request to one address instead, as a fixed resolver is pointed at its
/// stand-in.</summary>
public sealed class PointAt(string address) : DelegatingHandler(new SocketsHttpHandler())
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new Uri(new Uri(address), request.RequestUri!.PathAndQuery);
        return base.SendAsync(request, ct);
    }
}

/// <summary>A clock the test moves: the wall time and the time since boot apart, in a UTC zone.</summary>
public sealed class FakeTime(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Wall { get; set; } = start;
    public TimeSpan Uptime { get; set; } = TimeSpan.FromHours(1);
    public override DateTimeOffset GetUtcNow() => Wall;
    public override long GetTimestamp() => Uptime.Ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;

    public void Advance(TimeSpan by)
    {
        Wall += by;
        Uptime += by;
    }
}
