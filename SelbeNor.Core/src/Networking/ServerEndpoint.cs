using System.Net.Sockets;

namespace SelbeNor.Core.Networking;

/// <summary>What a failure to reach a server says about its address.</summary>
public static class ServerEndpoint
{
    /// <summary>
    /// True when the server's name has no address - a not-found secure-DNS answer or the operating
    /// system's host-not-found, anywhere in the inner-exception chain. Secure DNS merely being
    /// unavailable says nothing about the name, so it is false.
    /// </summary>
    public static bool IsDnsFailure(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            // The first secure-DNS failure in the chain decides, whatever it wraps.
            if (current is SecureDnsException secure) return secure.NotFound;
            if (current is SocketException { SocketErrorCode: SocketError.HostNotFound }) return true;
        }
        return false;
    }
}
