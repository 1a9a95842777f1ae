// Part of the device stand-in (stubs/Devices): the scale indicator on TCP.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices;

/// <summary>
/// A scale indicator the client's TcpScaleReader dials: it never reads anything useful from the
/// client and pushes one frame per <see cref="IntervalMs"/> to every open connection, in the
/// frame form of the chosen parser profile. Lines queued with <see cref="SendLine"/> (the
/// scale-token alignment lines "Status SYes" / "Status SNo", which the client's
/// ScaleTokenLineSensorReader matches by "line contains token", ignoring case) go out once, ahead
/// of the next frame, to the connections open then (held until one is).
/// </summary>
public sealed class ScaleServer : LoopbackTcpServer
{
    private readonly ConcurrentQueue<string> _pending = new();
    private CancellationTokenSource? _tickCts;
    private Task _ticker = Task.CompletedTask;
    private long _tick;
    private string _protocol = ScaleFrames.Default;

    public ScaleServer(int port = 5000, string protocol = ScaleFrames.Default) : base(port) => Protocol = protocol;

    /// <summary>Canonical profile id (client aliases accepted on set); unknown ids throw.</summary>
    public string Protocol
    {
        get => _protocol;
        set => _protocol = ScaleFrames.Canonical(value)
            ?? throw new ArgumentException($"Unknown scale protocol '{value}'. Known: {string.Join(", ", ScaleFrames.Protocols)}");
    }

    /// <summary>Weight in kilograms.</summary>
    public decimal Weight { get; set; }

    /// <summary>False = in motion: the flag in the protocol's own form, or a 1-digit jitter where it has none.</summary>
    public bool Stable { get; set; } = true;

    public int IntervalMs { get; set; } = 200;

    /// <summary>Appended to every frame and queued line.</summary>
    public string Terminator { get; set; } = "\r\n";

    /// <summary>Raised with each frame as sent (without the terminator).</summary>
    public event Action<string>? FrameSent;

    /// <summary>Queues a raw line (e.g. "Status SYes") for every open connection, sent once before the next frame.</summary>
    public void SendLine(string line) => _pending.Enqueue(line);

    public override void Start()
    {
        base.Start();
        _tickCts = new CancellationTokenSource();
        _ticker = TickAsync(_tickCts.Token);
    }

    public override async Task StopAsync()
    {
        _tickCts?.Cancel();
        try { await _ticker; } catch { }
        await base.StopAsync();
    }

    /// <summary>The frame the next tick would send (motion jitter included).</summary>
    public string CurrentFrame()
    {
        var weight = Weight;
        if (!Stable && !ScaleFrames.HasStabilityFlag(Protocol) && Interlocked.Read(ref _tick) % 2 == 1)
            weight += ScaleFrames.LeastStep(weight);
        return ScaleFrames.Build(Protocol, weight, Stable);
    }

    protected override async Task HandleAsync(TcpClient client, string peer, CancellationToken ct)
    {
        Say($"scale: {peer} connected ({ClientCount} open)");
        try { await DrainAsync(client, ct); }
        finally { Say($"scale: {peer} disconnected"); }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(Math.Max(10, IntervalMs), ct); }
            catch (OperationCanceledException) { break; }
            var text = new StringBuilder();
            // Queued lines wait for a connection, so a token typed before the client dials still arrives.
            while (ClientCount > 0 && _pending.TryDequeue(out var line))
            {
                text.Append(line).Append(Terminator);
                Say($"scale: line sent to {ClientCount} connection(s): {line}");
            }
            var frame = CurrentFrame();
            Interlocked.Increment(ref _tick);
            text.Append(frame).Append(Terminator);
            await BroadcastAsync(Encoding.ASCII.GetBytes(text.ToString()));
            FrameSent?.Invoke(frame);
        }
    }
}

/// <summary>
/// Frame builders, one per parser profile the client registers in ScaleProtocolProfiles.For.
/// Each frame is built to be accepted by that profile's parser (weights in kg).
/// </summary>
public static class ScaleFrames
{
    public const string Default = "default";
    private const char Stx = '\u0002', Etx = '\u0003';
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static IReadOnlyList<string> Protocols { get; } =
        [Default, "toledo", "toledo-continuous", "mt-sics", "yaohua", "reversed", "sma", "sartorius"];

    /// <summary>Maps a profile id or one of the client's aliases to its canonical id; null if unknown.</summary>
    public static string? Canonical(string? id) => (id ?? "").Trim().ToLowerInvariant() switch
    {
        "" or Default => Default,
        "toledo" or "and" or "cas" or "st-gs" or "stgs" => "toledo",
        "toledo-continuous" => "toledo-continuous",
        "mt-sics" or "sics" => "mt-sics",
        "yaohua" or "xk3190" or "yaohua-tf0" => "yaohua",
        "reversed" or "tf1" or "keli" or "yaohua-tf1" => "reversed",
        "sma" => "sma",
        "sartorius" or "sbi" => "sartorius",
        _ => null,
    };

    /// <summary>False for the profiles whose parser leaves stability to the client's repeated-weight rule.</summary>
    public static bool HasStabilityFlag(string protocol) =>
        Canonical(protocol) is not (Default or "yaohua" or "reversed");

    /// <summary>The smallest step in the weight's own precision (1 for whole kilograms, 0.1 for 12.5).</summary>
    public static decimal LeastStep(decimal weight)
    {
        var scale = (decimal.GetBits(weight)[3] >> 16) & 0xFF;
        return scale == 0 ? 1m : 1m / (decimal)Math.Pow(10, scale);
    }

    /// <summary>One frame, without its terminator.</summary>
    public static string Build(string protocol, decimal kg, bool stable)
    {
        var sign = kg < 0 ? "-" : "+";
        var abs = Math.Abs(kg);
        return Canonical(protocol) switch
        {
            // NaiveLineScaleProtocolParser: the first signed number. "+0025000 kg"
            Default => $"{sign}{Padded(abs, 7)} kg",
            // ToledoScaleProtocolParser: ST (stable) / US (unstable), weight and unit in the last field. "ST,GS,+0025000kg"
            "toledo" => $"{(stable ? "ST" : "US")},GS,{sign}{Padded(abs, 7)}kg",
            // ToledoContinuousScaleProtocolParser: STX, status A, status B (0x02 negative, 0x04 out of range,
            // 0x08 motion), status C, six whole digits, six tare digits. "\x02" + "00" + "0" + "025000" + "000000"
            "toledo-continuous" => ToledoContinuous(kg, stable),
            // MtSicsScaleProtocolParser: "S S" stable, "S D" dynamic. "S S      25000 kg"
            "mt-sics" => $"S {(stable ? 'S' : 'D')} {Plain(kg),10} kg",
            // YaohuaScaleProtocolParser: STX, sign, six digits, decimal places 0-6, two check chars, ETX.
            "yaohua" => Yaohua(kg),
            // ReversedDigitsScaleProtocolParser: '=' then the reading last digit first. 25000 -> "=0005200"
            "reversed" => "=" + new string(((kg < 0 ? "-" + Padded(abs, 6) : Padded(abs, 7))).Reverse().ToArray()),
            // SmaScaleProtocolParser: status ' ', range '1', gross 'G', motion 'M' or ' ', weight, unit. " 1G      25000 kg"
            "sma" => $" 1G{(stable ? ' ' : 'M')}{Plain(kg),10} kg",
            // SartoriusScaleProtocolParser: sign, weight, unit only when stable. "+      25000 kg" / "+      25000"
            "sartorius" => $"{sign}{Plain(abs),11}" + (stable ? " kg" : ""),
            _ => throw new ArgumentException($"Unknown scale protocol '{protocol}'"),
        };
    }

    private static string Plain(decimal value) => value.ToString("0.######", Inv);

    private static string Padded(decimal abs, int width) => Plain(abs).PadLeft(width, '0');

    private static string ToledoContinuous(decimal kg, bool stable)
    {
        var whole = Math.Round(Math.Abs(kg), MidpointRounding.AwayFromZero);
        var status = 0x30 | (kg < 0 ? 0x02 : 0) | (stable ? 0 : 0x08) | (whole > 999_999 ? 0x04 : 0);
        var digits = Math.Min(whole, 999_999m).ToString("000000", Inv);
        return $"{Stx}0{(char)status}0{digits}000000";
    }

    private static string Yaohua(decimal kg)
    {
        var abs = Math.Abs(kg);
        var places = Math.Min(6, (decimal.GetBits(abs)[3] >> 16) & 0xFF);
        var mantissa = Math.Round(abs * (decimal)Math.Pow(10, places));
        while (mantissa > 999_999 && places > 0) { places--; mantissa = Math.Round(abs * (decimal)Math.Pow(10, places)); }
        var body = $"{(kg < 0 ? '-' : '+')}{Math.Min(mantissa, 999_999m).ToString("000000", Inv)}{places}";
        var check = body.Aggregate(0, (x, c) => x ^ c); // the client ignores these two characters
        return $"{Stx}{body}{check:X2}{Etx}";
    }
}
