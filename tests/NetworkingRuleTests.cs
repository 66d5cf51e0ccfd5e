using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SelbeNor.Core.Networking;
using Xunit;

namespace SelbeNor.Tests;

/// <summary>The secure-DNS wire format and cache, the connect step, and how client identities and
/// redirects are handled.</summary>
public sealed class NetworkingRuleTests(StubFixture stub) : IClassFixture<StubFixture>
{
    private static byte[] Answer(ushort id, byte flags, params byte[][] records)
    {
        var packet = new List<byte> { (byte)(id >> 8), (byte)id, 0x81, flags, 0, 1, 0, (byte)records.Length, 0, 0, 0, 0 };
        packet.AddRange([2, (byte)'t', (byte)'v', 0, 0, 1, 0, 1]);
        foreach (var record in records) packet.AddRange(record);
        return [.. packet];
    }

    private static byte[] Record(ushort type, uint ttl, params byte[] data)
    {
        var head = new byte[12];
        head[0] = 0xC0; head[1] = 12;
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(2), type);
        head[5] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(6), ttl);
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(10), (ushort)data.Length);
        return [.. head, .. data];
    }

    [Fact]
    public void SecureDnsMessagesAreBuiltAndReadStrictly()
    {
        var query = CloudflareDnsResolver.BuildQuery("tv.example", 28);
        Assert.Equal([2, (byte)'t', (byte)'v', 7], query[12..16]);
        Assert.Equal([0, 0, 28, 0, 1], query[^5..]);
        Assert.Throws<ArgumentException>(() => CloudflareDnsResolver.BuildQuery("a..b", 1));
        Assert.Throws<ArgumentException>(() => CloudflareDnsResolver.BuildQuery(new string('a', 64) + ".tv", 1));

        var answer = CloudflareDnsResolver.ParseAnswer(Answer(7, 0x80, Record(5, 60, 0xC0, 12), Record(1, 300, 10, 0, 0, 1), Record(1, 300, 1, 2, 3), Record(28, 10, new byte[16])), 7, 1);
        Assert.Equal([IPAddress.Parse("10.0.0.1")], answer.Addresses);
        Assert.Equal(60u, answer.Ttl);
        Assert.Equal(0u, CloudflareDnsResolver.ParseAnswer(Answer(7, 0x80), 7, 1).Ttl);
        Assert.Equal(SocketError.HostNotFound, Assert.Throws<SocketException>(() => CloudflareDnsResolver.ParseAnswer(Answer(7, 0x83), 7, 1)).SocketErrorCode);
        Assert.Throws<IOException>(() => CloudflareDnsResolver.ParseAnswer(Answer(8, 0x80), 7, 1));
        Assert.Throws<IOException>(() => CloudflareDnsResolver.ParseAnswer(Answer(7, 0x82), 7, 1));
        Assert.Throws<IOException>(() => CloudflareDnsResolver.ParseAnswer(Answer(7, 0x80, Record(1, 300, 10, 0, 0, 1))[..^2], 7, 1));
    }

    [Fact]
    public async Task SecureDnsAnswersAreCachedForTheirLifetime()
    {
        var now = DateTimeOffset.UtcNow;
        var counting = new Counting(new PointAt(stub.Server.Address));
        using var resolver = new CloudflareDnsResolver(counting, () => now);
        Assert.Equal([IPAddress.Parse("192.0.2.7")], await resolver.ResolveAsync("192.0.2.7"));
        Assert.Equal(0, counting.Calls);
        var both = await resolver.ResolveAsync("dual.test");
        Assert.Equal([IPAddress.Loopback, IPAddress.IPv6Loopback], both);
        Assert.Equal(2, counting.Calls);
        await resolver.ResolveAsync("DUAL.test.");
        Assert.Equal(2, counting.Calls);
        now = now.AddSeconds(301);
        await resolver.ResolveAsync("dual.test");
        Assert.Equal(4, counting.Calls);
    }

    [Fact]
    public async Task TheConnectStepTriesEachAddressInTurn()
    {
        var port = new Uri(stub.Server.Address).Port;
        await using var stream = await NetworkRuntime.ConnectAddressesAsync([IPAddress.Parse("127.0.0.2"), IPAddress.Loopback], port, default);
        Assert.True(stream.CanWrite);
        var refused = await Assert.ThrowsAsync<SocketException>(() => NetworkRuntime.ConnectAddressesAsync([IPAddress.Parse("127.0.0.2"), IPAddress.Parse("127.0.0.3")], port, default));
        Assert.Equal(SocketError.ConnectionRefused, refused.SocketErrorCode);
        Assert.False(ServerEndpoint.IsDnsFailure(refused));
        Assert.True(ServerEndpoint.IsDnsFailure(new HttpRequestException("x", new SocketException((int)SocketError.HostNotFound))));
    }

    [Fact]
    public async Task IdentitiesAndRedirectsFollowTheirRules()
    {
        var store = new ClientIdentityStore();
        // An explicit account denial ends the search for another identity.
        var denial = new Scripted(_ => Json(HttpStatusCode.Forbidden, """{"user_info":{"auth":0}}"""));
        using (var http = new HttpClient(new IdentityHttpHandler(store, denial)))
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("http://tv.example/player_api.php")).StatusCode);
        Assert.Equal(1, denial.Calls);
        // A plain 403 tries every identity; a POST is sent once.
        var blocked = new Scripted(_ => new HttpResponseMessage(HttpStatusCode.Forbidden));
        using (var http = new HttpClient(new IdentityHttpHandler(store, blocked)))
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("http://tv.example/logo.png")).StatusCode);
            Assert.Equal(ClientIdentityStore.Profiles.Count, blocked.Calls);
            await http.PostAsync("http://tv.example/x", new StringContent("{}"));
            Assert.Equal(ClientIdentityStore.Profiles.Count + 1, blocked.Calls);
        }
        Assert.Equal(ClientIdentityStore.Profiles[0], store.Get(new Uri("http://tv.example/")));

        var moved = new Scripted(request => request.RequestUri!.AbsolutePath switch
        {
            "/old/logo.png" => Redirect("../new/logo.png"),
            "/player_api.php" => Redirect("http://other.example/player_api.php"),
            "/secure" => Redirect("http://tv.example/plain"),
            "/loop" => Redirect("/loop"),
            "/art.png" => Redirect("http://cdn.example/img/art.png"),
            _ => new HttpResponseMessage(HttpStatusCode.OK),
        });
        using var client = new HttpClient(new IdentityHttpHandler(store, moved));
        Assert.Equal("http://tv.example/new/logo.png", (await client.GetAsync("http://tv.example/old/logo.png")).RequestMessage!.RequestUri!.AbsoluteUri);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://tv.example/player_api.php?username=u"));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("https://tv.example/secure"));
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://tv.example/loop"));
        // Credentials stay with the server they were sent to.
        using var signed = new HttpRequestMessage(HttpMethod.Get, "http://tv.example/art.png") { Headers = { { "Authorization", "Basic dTpw" }, { "Cookie", "session=1" } } };
        var hop = (await client.SendAsync(signed)).RequestMessage!;
        Assert.Equal("cdn.example", hop.RequestUri!.Host);
        Assert.False(hop.Headers.Contains("Authorization") || hop.Headers.Contains("Cookie"));
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Redirect(string location) =>
        new(HttpStatusCode.Found) { Headers = { Location = new Uri(location, UriKind.RelativeOrAbsolute) } };

    /// <summary>Answers each request from a script, counting them.</summary>
    private sealed class Scripted(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            var response = answer(request);
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    private sealed class Counting(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            return base.SendAsync(request, ct);
        }
    }
}
