// Stand-in for the secure-DNS service: answers DNS-over-HTTPS queries (application/dns-message,
// A and AAAA) from the "dns" table of the data file, and NXDOMAIN for names it doesn't hold.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SelbeNor.Stubs;

internal static class SecureDnsStub
{
    public static async Task<IResult> AnswerAsync(HttpRequest request, JsonObject data)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var query = buffer.ToArray();
        // The question: labels from byte 12 up to the empty one, then the type and class.
        var labels = new List<string>();
        var offset = 12;
        while (offset < query.Length && query[offset] != 0)
        {
            labels.Add(Encoding.ASCII.GetString(query, offset + 1, query[offset]));
            offset += query[offset] + 1;
        }
        if (query.Length < 12 || offset + 5 > query.Length) return Results.BadRequest();
        var question = query.AsSpan(12, offset + 5 - 12);
        var type = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(offset + 1));
        var known = data["dns"]?[string.Join('.', labels).ToLowerInvariant()]?.AsArray();
        var family = type == 28 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
        var addresses = (known ?? []).Select(value => IPAddress.Parse((string)value!))
            .Where(address => address.AddressFamily == family).ToList();

        using var reply = new MemoryStream();
        reply.Write(query.AsSpan(0, 2));
        // A response, recursion desired and available; rcode 3 is NXDOMAIN.
        reply.Write([0x81, (byte)(known is null ? 0x83 : 0x80), 0, 1, 0, (byte)addresses.Count, 0, 0, 0, 0]);
        reply.Write(question);
        foreach (var address in addresses)
        {
            var bytes = address.GetAddressBytes();
            // The name points back at the question; class IN, a TTL of 300 seconds.
            reply.Write([0xC0, 12, (byte)(type >> 8), (byte)type, 0, 1, 0, 0, 1, 0x2C, 0, (byte)bytes.Length]);
            reply.Write(bytes);
        }
        return Results.Bytes(reply.ToArray(), "application/dns-message");
    }
}
