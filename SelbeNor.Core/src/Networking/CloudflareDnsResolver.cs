/*
 * Resolves host names to IP addresses by POSTing DNS wire-format queries over HTTPS to Cloudflare,
 * and the HTTPS connection itself is dialled to fixed IP addresses so no system DNS lookup is
 * involved. ResolveAsync returns IP literals as they are and normalizes names to ASCII. It then
 * checks a per-host cache and otherwise runs A and AAAA queries at the same time through
 * QueryAsync, which encodes each packet with BuildQuery and decodes the reply with ParseAnswer.
 * The merged addresses are cached until the smallest relevant TTL runs out, capped at one hour.
 * Empty results become a SecureDnsException whose flag separates "name not found" from "resolver
 * unreachable".
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SelbeNor.Core.Networking;

/// <summary>DNS-over-HTTPS resolver that bypasses the operating system's DNS.</summary>
public sealed class CloudflareDnsResolver(HttpMessageHandler? handler = null, Func<DateTimeOffset>? now = null) : IDisposable
{
    /// <summary>
    /// Proxy and redirects are off, and ConnectCallback passes a fixed list of Cloudflare IPv4 and
    /// IPv6 addresses on port 443 to NetworkRuntime.ConnectAddressesAsync instead of the request's
    /// host, so cloudflare-dns.com is never looked up; a supplied handler replaces all of this.
    /// </summary>
    private readonly HttpClient _http = new(handler ?? new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        ConnectTimeout = TimeSpan.FromSeconds(8),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        // Direct DoH connects to fixed Cloudflare refs; never reenter OS DNS.
        ConnectCallback = static (_, ct) => new(NetworkRuntime.ConnectAddressesAsync(
            [IPAddress.Parse("1.1.1.1"), IPAddress.Parse("1.0.0.1"), IPAddress.Parse("2606:4700:4700::1111"), IPAddress.Parse("2606:4700:4700::1001")], 443, ct))
    }) { Timeout = TimeSpan.FromSeconds(12) };
    /// <summary>
    /// Keyed by the ASCII host, case-insensitively; each entry holds the addresses and an absolute
    /// expiry taken from the injected clock.
    /// </summary>
    private readonly ConcurrentDictionary<string, (IPAddress[] Addresses, DateTimeOffset Expires)> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<DateTimeOffset> _now = now ?? (static () => DateTimeOffset.UtcNow);

    public async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct = default)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        // Removing the trailing dot lets "example.com." and "example.com" share one cache entry,
        // and GetAscii turns Unicode labels into punycode, throwing on names it cannot map.
        host = new IdnMapping().GetAscii(host.TrimEnd('.'));
        // Expired entries are ignored here but stay in the dictionary until the pruning step below
        // removes them.
        if (_cache.TryGetValue(host, out var hit) && hit.Expires > _now()) return hit.Addresses;

        // Both queries start before either is awaited, so they run concurrently; type 1 is A and
        // type 28 is AAAA.
        Task<DnsAnswer>[] queries = [QueryAsync(host, 1, ct), QueryAsync(host, 28, ct)];
        var answers = new List<DnsAnswer>(); Exception? error = null;
        // A failure of one type is recorded rather than thrown, so an IPv4-only host still
        // resolves when the AAAA query fails; only the last error is kept.
        foreach (var q in queries) try { answers.Add(await q); } catch (Exception x) when (x is HttpRequestException or IOException or SocketException or TaskCanceledException) { error = x; }
        // Caller cancellation is swallowed as TaskCanceledException above, so it is rethrown here
        // instead of being reported as a DNS failure.
        ct.ThrowIfCancellationRequested();
        var addresses = answers.SelectMany(a => a.Addresses).Distinct().ToArray();
        if (addresses.Length == 0)
        {
            // Distinguish "the hostname has no address" (user typo | real, actionable) from a resolver/transport fault (actually offline).
            var notFound = error is null or SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.NoData };
            // notFound holds when neither query failed but both came back without addresses, or
            // when the kept error is the NXDOMAIN SocketException raised by ParseAnswer; timeouts
            // and HTTP errors give the "unavailable" message.
            throw new SecureDnsException(notFound
                ? "Secure DNS could not find the server address."
                : "Cloudflare Secure DNS is unavailable.", notFound, error);
        }
        // Only answers that produced addresses count: with A TTL 300 and an empty AAAA answer (TTL
        // 0), the entry lives 300 s instead of expiring at once.
        var ttl = answers.Where(a => a.Addresses.Length > 0).Min(a => a.Ttl);
        // TTL is capped at 3600 s; a TTL of 0 stores an entry that is already expired at the next
        // lookup.
        _cache[host] = (addresses, _now().AddSeconds(Math.Min(ttl, 3600)));
        // Pruning runs only above 2048 entries and drops only expired ones, so a cache full of
        // live entries can stay larger.
        if (_cache.Count > 2048) foreach (var stale in _cache.Where(e => e.Value.Expires <= _now()).Select(e => e.Key).ToArray()) _cache.TryRemove(stale, out _);
        return addresses;
    }

    private async Task<DnsAnswer> QueryAsync(string host, ushort type, CancellationToken ct)
    {
        var query = BuildQuery(host, type);
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://cloudflare-dns.com/dns-query") { Content = new ByteArrayContent(query) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dns-message"));
        // Headers-only completion lets the body be streamed and its size capped before it is
        // buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Secure DNS resolver returned {(int)response.StatusCode}.");
        // 65,535 bytes is the largest DNS message; the declared length is checked first, and the
        // read loop enforces the same cap when no length is sent.
        if (response.Content.Headers.ContentLength is > 65_535) throw new IOException("Secure DNS response is too large.");
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream(); var bytes = new byte[4096]; int read;
        while ((read = await body.ReadAsync(bytes, ct)) > 0) { if (buffer.Length + read > 65_535) throw new IOException("Secure DNS response is too large."); buffer.Write(bytes, 0, read); }
        // The transaction ID is read back from the query's first two bytes so ParseAnswer can
        // match the reply to it.
        return ParseAnswer(buffer.ToArray(), BinaryPrimitives.ReadUInt16BigEndian(query), type);
    }
    internal record DnsAnswer(IPAddress[] Addresses, uint Ttl);

    /// <summary>
    /// Builds a 12-byte header with a random ID, then the question name as length-prefixed labels,
    /// then QTYPE and QCLASS; "a.io" with type 28 ends in 01 61 02 69 6f 00 00 1c 00 01.
    /// </summary>
    internal static byte[] BuildQuery(string host, ushort type)
    {
        using var buffer = new MemoryStream();
        Span<byte> header = stackalloc byte[12];
        RandomNumberGenerator.Fill(header[..2]);
        header[2] = 1; // recursion desired
        header[5] = 1; // qdcount=1
        buffer.Write(header);
        // Empty labels (an empty host, "a..b") and labels over 63 bytes are rejected.
        foreach (var part in host.Split('.'))
        {
            var bytes = Encoding.ASCII.GetBytes(part);
            if (bytes is not { Length: >= 1 and <= 63 }) throw new ArgumentException("Invalid server hostname.");
            buffer.WriteByte((byte)bytes.Length); buffer.Write(bytes);
        }
        buffer.WriteByte(0);
        buffer.WriteByte((byte)(type >> 8)); buffer.WriteByte((byte)type); buffer.WriteByte(0); buffer.WriteByte(1);
        return buffer.ToArray();
    }

    internal static DnsAnswer ParseAnswer(byte[] packet, ushort id, ushort requestedType)
    {
        // Requires a full header, a matching ID, the response bit (0x80) set and the truncation
        // bit (0x02) clear.
        if (packet.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(packet) != id || (packet[2] & 0x80) == 0 || (packet[2] & 2) != 0) throw new IOException("Invalid Secure DNS response.");
        var rcode = packet[3] & 0x0F;
        // Reporting NXDOMAIN as HostNotFound lets ResolveAsync classify it as a missing name
        // rather than an outage.
        if (rcode == 3) throw new SocketException((int)SocketError.HostNotFound); // NXDOMAIN: the server name does not exist.
        if (rcode != 0) throw new IOException($"Secure DNS resolver error {rcode}.");
        var offset = 12; var questions = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(4)); var answers = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(6));
        // Each question is a name followed by 4 bytes of QTYPE and QCLASS.
        for (var i = 0; i < questions; i++) { SkipName(packet, ref offset); Require(packet, offset, 4); offset += 4; }
        var values = new List<IPAddress>(); var ttl = uint.MaxValue;
        for (var i = 0; i < answers; i++)
        {
            // Every answer record has a name and then a fixed 10-byte header: type, class, TTL and
            // data length.
            SkipName(packet, ref offset); Require(packet, offset, 10);
            var rrType = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset)); var rrClass = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset + 2));
            var recordTtl = BinaryPrimitives.ReadUInt32BigEndian(packet.AsSpan(offset + 4)); var length = BinaryPrimitives.ReadUInt16BigEndian(packet.AsSpan(offset + 8));
            offset += 10; Require(packet, offset, length);
            // CNAME TTLs join the minimum, so a cached address expires no later than the alias
            // that led to it.
            if (rrClass == 1 && rrType == 5) ttl = Math.Min(ttl, recordTtl);
            // Only records of the requested type with the correct data size (4 for A, 16 for AAAA)
            // are kept; anything else is skipped over by its length.
            if (rrClass == 1 && rrType == requestedType && ((rrType == 1 && length == 4) || (rrType == 28 && length == 16))) { values.Add(new IPAddress(packet.AsSpan(offset, length))); ttl = Math.Min(ttl, recordTtl); }
            offset += length;
        }
        // uint.MaxValue marks that no record counted, and it becomes a TTL of 0.
        return new DnsAnswer([.. values], ttl == uint.MaxValue ? 0 : ttl);
    }

    /// <summary>
    /// Walks labels until the zero byte; a compression pointer (top two bits set) takes two bytes
    /// and ends the name without being followed, and the 128-step guard stops runaway input.
    /// </summary>
    private static void SkipName(byte[] packet, ref int offset)
    {
        for (var guard = 0; guard < 128; guard++)
        {
            Require(packet, offset, 1); var size = packet[offset++];
            if (size == 0) return;
            if ((size & 0xC0) == 0xC0) { Require(packet, offset, 1); offset++; return; }
            if (size > 63) throw new IOException("Invalid Secure DNS name.");
            Require(packet, offset, size); offset += size;
        }
        throw new IOException("Invalid Secure DNS name.");
    }
    /// <summary>
    /// Comparing count with the remaining length avoids overflowing offset + count.
    /// </summary>
    private static void Require(byte[] packet, int offset, int count) { if (offset < 0 || count > packet.Length - offset) throw new IOException("Truncated Secure DNS response."); }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was constructed with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
