/*
 * Exercises the TCP device adapters against loopback peers: a scale reader that dials out and
 * redials, a barrier gate in two command modes, and QR scanners that either listen or dial out.
 * Each test plays the device with a Loopback listener or client, writes raw frames, and waits with
 * Until for the adapter's events or properties. Concurrent queues collect the events in arrival
 * order, since they are raised off the test thread, and the tests then assert whole sequences.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;
using static SELVODOR.LMS.WeighbridgeDesktop.Tests.Services.Loopback;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Services;

public class DeviceLinkTests
{
    [Fact]
    public async Task Tcp_scale_reads_stable_and_moving_frames_and_redials_when_the_scale_closes()
    {
        using var scale = Listen(out var port);
        await using var reader = new TcpScaleReader("127.0.0.1", port, ScaleProtocolProfiles.For("toledo")!,
            NullLogger<TcpScaleReader>.Instance);
        var readings = new ConcurrentQueue<(decimal Kg, bool Stable)>();
        var links = new ConcurrentQueue<bool>();
        // IsStable is read inside the handler, so each reading is paired with the stability at the
        // moment it was raised.
        reader.WeightChanged += (_, kg) => readings.Enqueue((kg, reader.IsStable));
        reader.ConnectionStateChanged += (_, up) => links.Enqueue(up);

        await reader.StartAsync();
        using (var first = await AcceptAsync(scale))
        {
            // A US frame reads as not stable, so the first reading is 1000 kg, unstable.
            await SendAsync(first, "US,GS,+0001000kg\r\n");
            await Until(() => readings.Count == 1, "the first reading");
            // A reading that arrives in two pieces, the first without a terminator, is read once, whole.
            await SendAsync(first, "ST,GS,+00013");
            // The pause makes the two pieces arrive as separate socket reads.
            await Task.Delay(200);
            await SendAsync(first, "90kg\r\n");
            await Until(() => readings.Count == 2, "two readings");
            // The last reading before the scale hangs up has no terminator: it is held, then read when the link closes.
            await SendAsync(first, "ST,GS,+0001500kg");
        }
        // The scale hung up: the reader reports the drop, zeroes the weight and dials again at once.
        using var second = await AcceptAsync(scale);
        await SendAsync(second, "ST,GS,+0002000kg\r\n");
        await Until(() => readings.Count == 5, "the reading after the redial");

        // The expected readings are 1000 unstable, 1390 stable from the split frame, and 1500
        // flushed on close. Then comes a 0 kg unstable reading for the drop, and 2000 after the
        // redial. The link goes up, down, then up.
        Assert.Equal([(1000m, false), (1390m, true), (1500m, true), (0m, false), (2000m, true)], readings);
        Assert.Equal([true, false, true], links);
    }

    /// <summary>
    /// Points the gate at the loopback controller with one-second connect and acknowledgement
    /// timeouts, so the unanswered case resolves within Until's wait.
    /// </summary>
    private static BridgeConfig Gate(int port, GateCommandMode mode) => new()
    {
        GateTcpHost = "127.0.0.1", GateTcpPort = port, GateCommandMode = mode,
        GateConnectTimeoutMs = 1000, GateAckTimeoutMs = 1000,
    };

    [Theory]
    [InlineData("OK OPEN\r\n", true, GateStatus.Open)]
    [InlineData(null, false, GateStatus.Error)]
    public async Task Persistent_gate_is_open_only_when_the_controller_answers_OK(string? reply, bool opened, GateStatus status)
    {
        using var controller = Listen(out var port);
        await using var gate = new TcpBarrierGate(Gate(port, GateCommandMode.PersistentWithAck), NullLogger<TcpBarrierGate>.Instance);
        await gate.StartAsync();
        using var link = await AcceptAsync(controller);
        await Until(() => gate.IsConnected, "the gate link");

        var open = gate.OpenAsync();
        // The command is exactly six ASCII bytes, OPEN plus CRLF, so ReadExactlyAsync takes it
        // whole.
        var command = new byte[6];
        await link.GetStream().ReadExactlyAsync(command);
        if (reply is not null) await SendAsync(link, reply);

        Assert.Equal("OPEN\r\n", Encoding.ASCII.GetString(command));
        Assert.Equal(opened, await open);
        Assert.Equal(status, gate.Status);
    }

    [Fact]
    public async Task Connect_per_command_gate_probes_once_then_sends_each_command_on_its_own_connection()
    {
        using var controller = Listen(out var port);
        await using var gate = new TcpBarrierGate(Gate(port, GateCommandMode.ConnectPerCommand), NullLogger<TcpBarrierGate>.Instance);
        await gate.StartAsync();
        // The start-up probe is accepted and then closed, so the command that follows must come on
        // a new connection.
        using (var probe = await AcceptAsync(controller))
            await Until(() => gate.IsConnected, "the start-up probe");

        var open = gate.OpenAsync();
        using var command = await AcceptAsync(controller);

        // ReadToEndAsync returns only when the gate closes its per-command connection. This shows
        // the gate sends the command and then shuts the socket.
        Assert.Equal("OPEN\r\n", Encoding.ASCII.GetString(await ReadToEndAsync(command)));
        Assert.True(await open);
        Assert.Equal(GateStatus.Open, gate.Status);
    }

    private static ConcurrentQueue<string> Codes(IQrScanner scanner)
    {
        var codes = new ConcurrentQueue<string>();
        // Callers subscribe before StartAsync, so no code raised early is missed.
        scanner.CodeScanned += (_, code) => codes.Enqueue(code);
        return codes;
    }

    [Fact]
    public async Task Listening_scanner_takes_codes_from_a_scanner_that_dials_in_and_flushes_the_tail_on_close()
    {
        // The scanner binds the port itself, so the test only picks one that is free.
        var port = FreePort();
        await using var scanner = new TcpQrScanner("127.0.0.1", port, "ASCII", @"\r\n", 512, 250, NullLogger<TcpQrScanner>.Instance);
        var codes = Codes(scanner);
        await scanner.StartAsync();

        using (var device = new System.Net.Sockets.TcpClient())
        {
            await device.ConnectAsync("127.0.0.1", port);
            await Until(() => scanner.IsConnected, "the scanner connection");
            // The second code carries a #0D marker that is stripped. The third has no delimiter,
            // so only two codes arrive before the device disconnects.
            await SendAsync(device, "EP-0001\r\nEP-0002#0D\r\nEP-0003");
            await Until(() => codes.Count == 2, "two delimited codes");
        }
        await Until(() => codes.Count == 3 && !scanner.IsConnected, "the tail flushed on close");

        Assert.Equal(["EP-0001", "EP-0002", "EP-0003"], codes);
    }

    [Fact]
    public async Task Dialling_scanner_takes_undelimited_codes_closed_by_the_pause_after_each()
    {
        using var device = Listen(out var port);
        // The empty delimiter leaves codes unframed, so each code is closed by the pause after it.
        await using var scanner = new TcpClientQrScanner("127.0.0.1", port, "ASCII", "", 512, 100, NullLogger<TcpClientQrScanner>.Instance);
        var codes = Codes(scanner);
        await scanner.StartAsync();
        using var link = await AcceptAsync(device);

        await SendAsync(link, "EP-0004");
        await Until(() => codes.Count == 1, "the first code");
        await SendAsync(link, "EP-0005");
        await Until(() => codes.Count == 2, "the second code");

        Assert.True(scanner.IsConnected);
        Assert.Equal(["EP-0004", "EP-0005"], codes);
    }
}
