/*
 * Opens the plain TCP connection that ApiClient's HTTP handler asks for through ConnectCallback,
 * and hands back a stream that owns the socket.
 */
using System.Net.Http;
using System.Net.Sockets;

namespace GalteRo.App;

/// <summary>Соединение для HTTP-клиентов приложения (ConnectCallback).</summary>
public static class ApiTunnel
{
    public static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // If the connect fails or is cancelled, no stream owns the socket yet, so it is
            // disposed here before the exception goes on.
            socket.Dispose();
            throw;
        }
    }
}
