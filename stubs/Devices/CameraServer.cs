// Part of the device stand-in (stubs/Devices): the plate camera's HTTP snapshot endpoint.
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices;

/// <summary>
/// A minimal HTTP/1.1 server for the client's PlateCameraProbe (one GET of SnapshotUrl, success =
/// 200 with a body starting FF D8). Any GET path answers 200 image/jpeg with <see cref="Jpeg"/>;
/// HEAD gets the headers; other methods get 405. One request per connection (Connection: close).
/// </summary>
public sealed class CameraServer : LoopbackTcpServer
{
    /// <summary>An 8x8 mid-grey baseline JPEG (JFIF, one component, all DCT coefficients zero).</summary>
    public static byte[] BlankJpeg { get; } = BuildBlankJpeg();

    public CameraServer(int port = 8091) : base(port) { }

    /// <summary>The snapshot body; set non-JPEG bytes to exercise the client's "not a JPEG" path.</summary>
    public byte[] Jpeg { get; set; } = BlankJpeg;

    /// <summary>
    /// <see cref="BlankJpeg"/> with <paramref name="plate"/> in a comment (COM) segment after SOI: the LMS API
    /// stand-in's plate/recognize reads that comment as the plate. The picture stays grey.
    /// </summary>
    public static byte[] WithPlate(string plate)
    {
        var text = Encoding.ASCII.GetBytes(plate);
        return [0xFF, 0xD8, 0xFF, 0xFE, (byte)((text.Length + 2) >> 8), (byte)(text.Length + 2), .. text, .. BlankJpeg[2..]];
    }

    /// <summary>Raised with the request path of each GET served.</summary>
    public event Action<string>? SnapshotServed;

    protected override async Task HandleAsync(TcpClient client, string peer, CancellationToken ct)
    {
        var stream = client.GetStream();
        if (await ReadRequestLineAsync(stream, ct) is not { } requestLine) return;
        var method = requestLine[0];
        var path = requestLine.Length > 1 ? requestLine[1] : "/";
        var body = Jpeg;
        var ok = method is "GET" or "HEAD";
        var headers = ok
            ? $"HTTP/1.1 200 OK\r\nContent-Type: image/jpeg\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n"
            : "HTTP/1.1 405 Method Not Allowed\r\nAllow: GET, HEAD\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers), ct);
        if (method == "GET") await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
        client.Client.Shutdown(SocketShutdown.Send);
        Say($"camera: {peer} {method} {path} -> {(ok ? $"200, {body.Length} bytes" : "405")}");
        if (method == "GET") SnapshotServed?.Invoke(path);
    }

    private static byte[] BuildBlankJpeg()
    {
        var jpeg = new List<byte>();
        void Add(params int[] bytes) => jpeg.AddRange(bytes.Select(b => (byte)b));
        Add(0xFF, 0xD8);                                                                   // SOI
        Add(0xFF, 0xE0, 0x00, 0x10, 'J', 'F', 'I', 'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);      // APP0 JFIF 1.01
        Add(0xFF, 0xDB, 0x00, 0x43, 0x00); Add(Enumerable.Repeat(1, 64).ToArray());         // DQT 0: all ones
        Add(0xFF, 0xC0, 0x00, 0x0B, 8, 0, 8, 0, 8, 1, 1, 0x11, 0);                          // SOF0 8x8, 1 component
        foreach (var table in new[] { 0x00, 0x10 })                                        // DHT DC0 / AC0: one 1-bit code for symbol 0
        {
            Add(0xFF, 0xC4, 0x00, 0x14, table, 1); Add(new int[15]); Add(0);
        }
        Add(0xFF, 0xDA, 0x00, 0x08, 1, 1, 0x00, 0, 63, 0);                                  // SOS
        Add(0x3F);                                                                         // DC diff 0 ("0"), EOB ("0"), 1-padding
        Add(0xFF, 0xD9);                                                                   // EOI
        return jpeg.ToArray();
    }
}
