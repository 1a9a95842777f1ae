using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Services;

/// <summary>Loopback sockets and deadline polling shared by the device and printer tests.</summary>
internal static class Loopback
{
    public static TcpListener Listen(out int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        return listener;
    }

    /// <summary>A port that was free a moment ago, for a class that binds it itself.</summary>
    public static int FreePort()
    {
        var listener = Listen(out var port);
        listener.Stop();
        return port;
    }

    public static async Task<TcpClient> AcceptAsync(TcpListener listener, int timeoutMs = 5000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        return await listener.AcceptTcpClientAsync(cts.Token);
    }

    public static async Task SendAsync(TcpClient client, string text) =>
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(text));

    /// <summary>Everything the peer sends until it closes.</summary>
    public static async Task<byte[]> ReadToEndAsync(TcpClient client, int timeoutMs = 5000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        using var all = new MemoryStream();
        await client.GetStream().CopyToAsync(all, cts.Token);
        return all.ToArray();
    }

    public static async Task Until(Func<bool> condition, string what, int timeoutMs = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Timed out waiting for {what}.");
            await Task.Delay(10);
        }
    }
}
