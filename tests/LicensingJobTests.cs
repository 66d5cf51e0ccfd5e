using System.Text;
using SelbeNor.Core.Licensing;
using SelbeNor.Core.Networking;
using SelbeNor.Core.Updates;
using SelbeNor.Stubs;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The licence and its devices, the free tier, update trust and secure DNS.</summary>
public sealed class LicensingJobTests(StubFixture stub) : IClassFixture<StubFixture>
{
    private static readonly string Device = DeviceIdentity.FromMachineGuid("8d1c5f0e-1111-4222-8333-944455556666");

    [Fact]
    public async Task TheLicenceServerRefusesAndNothingHerePassesTheCheck()
    {
        using var folder = new TempDir();
        using var api = new HttpLicenseApi(new SocketsHttpHandler(), stub.Server.Address);
        using var license = new LicenseService(api, folder.Path, new TestProtector(), Device, "1.0.0");

        var refused = await Assert.ThrowsAsync<LicenseApiException>(() => license.ActivateAsync("selvetia-a4kz-7m2q-ef8v-hj9w", "Desk"));
        Assert.Equal((404, "invalid_code", true), (refused.Status, refused.Error, refused.EndsPro));
        Assert.False(license.IsPro);
        Assert.False(license.HasCode);
        Assert.Equal(LicenseCheckResult.NoCode, await license.CheckAsync());
        var removed = await Assert.ThrowsAsync<LicenseApiException>(() => license.RemoveDeviceAsync(1));
        Assert.Equal("device_removed", removed.Error);

        // Remote Pro is refused, and the device grant gives nothing.
        var pro = await Assert.ThrowsAsync<LicenseApiException>(() => api.PingAsync("token"));
        Assert.Equal((403, "pro_required"), (pro.Status, pro.Error));
        Assert.Equal("none", (await api.PresenceAsync(Device, "secret", "Desk", "1.0.0")).Grant);
        Assert.Equal(8, license.RemoteDeviceReference.Length);
    }

    [Fact]
    public void TheFreeTierCountsPlaysAndLiveTime()
    {
        using var folder = new TempDir();
        SealedStore Store() => new(new TestProtector(), "usage", Device, new FileMirror(folder.File("usage.dat")));
        var meter = new UsageMeter(Store());
        for (var i = 0; i < UsageMeter.DailyPlays; i++)
            Assert.True(new FreePlayTicket($"movie:{i}").PlaybackStarted(meter, isPro: false));
        Assert.False(meter.CanPlay("movie:new"));
        Assert.True(meter.CanPlay("movie:3"));
        var ticket = new FreePlayTicket("movie:new");
        Assert.False(ticket.PlaybackStarted(meter, isPro: true));
        meter.AddLive(7000);
        meter.Flush();

        var reopened = new UsageMeter(Store());
        Assert.Equal((0, 200), (reopened.PlaysLeft, reopened.LiveLeft));
        // Usage that was altered on disk counts today as used up.
        File.WriteAllText(folder.File("usage.dat"), "S1:forged");
        var forged = new UsageMeter(Store());
        Assert.True(forged.WasTampered);
        Assert.Equal(0, forged.PlaysLeft);
    }

    [Fact]
    public void AnUpdateNoticeSignedByThePublisherVerifies()
    {
        var notice = Encoding.UTF8.GetBytes("""
            {"schema":1,"channel":"stable","sequence":12,"releaseId":"2026.12","publishedUtc":"2026-12-01T10:00:00Z","notes":["Faster guide"],
             "targets":{"windows-x64":{"version":"1.4.2","build":12,"sha256":"0000000000000000000000000000000000000000000000000000000000000abc","size":1048576,
             "url":"https://downloads.example/releases/1.4.2-b12/SELBENOR-Setup.exe"}}}
            """);
        var envelope = UpdateSigner.Sign(notice);
        var release = ReleaseTrust.Verify(envelope);
        Assert.Equal((12, "1.4.2"), (release.Sequence, release.Windows!.Version));

        var forged = Encoding.UTF8.GetString(envelope).Replace(Convert.ToBase64String(notice), Convert.ToBase64String(notice.Select(b => b == (byte)'2' ? (byte)'3' : b).ToArray()));
        Assert.Throws<InvalidDataException>(() => ReleaseTrust.Verify(Encoding.UTF8.GetBytes(forged)));
    }

    [Fact]
    public async Task NamesResolveOverSecureDnsAndConnect()
    {
        using var resolver = new CloudflareDnsResolver(new PointAt(stub.Server.Address));
        Assert.Contains(System.Net.IPAddress.Loopback, await resolver.ResolveAsync("Panel.Test."));
        var missing = await Assert.ThrowsAsync<SecureDnsException>(() => resolver.ResolveAsync("nowhere.test"));
        Assert.True(missing.NotFound);
        Assert.True(ServerEndpoint.IsDnsFailure(new HttpRequestException("wrapped", missing)));

        // The system's DNS does not know the name, so the connection goes through secure DNS.
        var port = new Uri(stub.Server.Address).Port;
        using var http = new HttpClient(NetworkRuntime.CreateHandler(null, resolver));
        var body = await http.GetStringAsync($"http://panel.test:{port}/player_api.php?username=demo&password=demo-pass");
        Assert.Contains("\"auth\":1", body);

        // Secure DNS that cannot be asked says nothing about the name.
        using var closed = new CloudflareDnsResolver(new PointAt("http://127.0.0.1:9"));
        var unavailable = await Assert.ThrowsAsync<SecureDnsException>(() => closed.ResolveAsync("panel.test"));
        Assert.False(ServerEndpoint.IsDnsFailure(unavailable));
    }
}
