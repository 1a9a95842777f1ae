// Part of the device stand-in (stubs/Devices): the barrier gate controller on TCP.
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices;

/// <summary>
/// A barrier gate controller for the client's TcpBarrierGate. Every line it receives (split on
/// LF, CR dropped) is a command and is answered with "{Ack} {command}\r\n", e.g. "OK OPEN":
/// PersistentWithAck mode takes the first reply line starting OK/ACK as success. In
/// ConnectPerCommand mode the client writes one command and shuts the socket down; the reply then
/// goes nowhere, which is fine. A command left without LF when the peer closes still counts.
/// Several connections are served at once (the client's Configuration test opens a second one).
/// </summary>
public sealed class GateServer : LoopbackTcpServer
{
    public GateServer(int port = 5001) : base(port) { }

    /// <summary>Reply prefix; null = never answer (the client's "no ACK" path).</summary>
    public string? Ack { get; set; } = "OK";

    /// <summary>Raised with each command line as received (e.g. "OPEN").</summary>
    public event Action<string>? CommandReceived;

    protected override async Task HandleAsync(TcpClient client, string peer, CancellationToken ct)
    {
        Say($"gate: {peer} connected");
        var stream = client.GetStream();
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, ct)) > 0)
            {
                foreach (var c in Encoding.ASCII.GetString(buffer, 0, read))
                {
                    if (c == '\n') { await CommandAsync(stream, line.ToString(), peer, ct); line.Clear(); }
                    else if (c != '\r') line.Append(c);
                }
            }
            if (line.Length > 0) await CommandAsync(stream, line.ToString(), peer, ct);
        }
        finally { Say($"gate: {peer} disconnected"); }
    }

    private async Task CommandAsync(NetworkStream stream, string command, string peer, CancellationToken ct)
    {
        if (command.Trim().Length == 0) return;
        CommandReceived?.Invoke(command);
        var ack = Ack;
        if (ack is null) { Say($"gate: {peer} -> {command} (not answered)"); return; }
        var reply = $"{ack} {command.Trim()}";
        Say($"gate: {peer} -> {command}, replying {reply}");
        try { await stream.WriteAsync(Encoding.ASCII.GetBytes(reply + "\r\n"), ct); }
        catch (Exception ex) when (ex is IOException or SocketException) { } // half-closed by a per-command client
    }
}
