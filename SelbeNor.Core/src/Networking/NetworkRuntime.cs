using System.Net;
using System.Net.Sockets;

namespace SelbeNor.Core.Networking;

/// <summary>The one connection path every panel request takes: the client identity in front,
/// then a handler that resolves and connects by itself.</summary>
public static class NetworkRuntime
{
    private static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Asked only when the operating system's DNS cannot find a name.</summary>
    private static readonly Lazy<CloudflareDnsResolver> SecureDns = new(() => new CloudflareDnsResolver());

    /// <summary>
    /// Redirects are not followed here: IdentityHttpHandler follows them, checking each hop. A
    /// shorter connect timeout is for the addresses tried after the current one failed.
    /// </summary>
    public static HttpMessageHandler CreateHandler(TimeSpan? connectTimeout = null) =>
        CreateHandler(connectTimeout, SecureDns.Value);

    /// <summary>The same handler, asking the given secure-DNS resolver.</summary>
    internal static HttpMessageHandler CreateHandler(TimeSpan? connectTimeout, CloudflareDnsResolver secureDns) =>
        WrapHandler(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = connectTimeout ?? DefaultConnectTimeout,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectCallback = async (context, ct) => await ConnectAddressesAsync(
                await ResolveAsync(context.DnsEndPoint.Host, secureDns, ct).ConfigureAwait(false),
                context.DnsEndPoint.Port, ct).ConfigureAwait(false),
        });

    /// <summary>Puts the client identity in front of a handler, so an injected one takes the same
    /// path as the app's own.</summary>
    public static HttpMessageHandler WrapHandler(HttpMessageHandler handler) =>
        new IdentityHttpHandler(ClientIdentityStore.Shared, handler);

    /// <summary>
    /// Tries the addresses in order and returns the stream of the first that connects. When none
    /// does, the last failure is thrown.
    /// </summary>
    public static async Task<Stream> ConnectAddressesAsync(
        IReadOnlyList<IPAddress> addresses, int port, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(address, port, ct).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (SocketException error)
            {
                socket.Dispose();
                last = error;
            }
            catch
            {
                // Cancellation ends the whole attempt, not just this address.
                socket.Dispose();
                throw;
            }
        }
        throw last ?? new SocketException((int)SocketError.HostNotFound);
    }

    /// <summary>
    /// An IP literal as it is; else the operating system's DNS, and secure DNS when that finds
    /// nothing.
    /// </summary>
    private static async Task<IPAddress[]> ResolveAsync(string host, CloudflareDnsResolver secureDns, CancellationToken ct)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        try
        {
            var found = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            if (found.Length > 0) return found;
        }
        catch (SocketException) when (!ct.IsCancellationRequested)
        {
            // A filtered or broken local resolver is what secure DNS is for.
        }
        return await secureDns.ResolveAsync(host, ct).ConfigureAwait(false);
    }
}
