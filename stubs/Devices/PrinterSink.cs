// Part of the device stand-in (stubs/Devices): the network (raw port 9100) printer.
using System.Net.Sockets;

namespace Stubs.Devices;

/// <summary>
/// A raw-socket printer: each connection is one job; its bytes, read until the peer closes, are
/// written to a new file in <see cref="Folder"/>. The client's own traffic is only the printer
/// connection test (connect, send nothing, close); such an empty job is logged and no file is
/// written.
/// </summary>
public sealed class PrinterSink : LoopbackTcpServer
{
    private int _jobs;

    public PrinterSink(int port = 9100, string folder = "print-out") : base(port) => Folder = Path.GetFullPath(folder);

    public string Folder { get; }

    /// <summary>Raised with the full path of each file written.</summary>
    public event Action<string>? JobSaved;

    protected override async Task HandleAsync(TcpClient client, string peer, CancellationToken ct)
    {
        using var job = new MemoryStream();
        await client.GetStream().CopyToAsync(job, ct);
        if (job.Length == 0)
        {
            Say($"printer: {peer} connected and closed without data (connection test); nothing written");
            return;
        }
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, $"job-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Interlocked.Increment(ref _jobs):D3}.bin");
        await File.WriteAllBytesAsync(path, job.ToArray(), ct);
        Say($"printer: {job.Length} bytes from {peer} -> {path}");
        JobSaved?.Invoke(path);
    }
}
