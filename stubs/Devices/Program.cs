// Device stand-in (stubs/Devices): stands in for the weighbridge's devices on 127.0.0.1 so the
// desktop client can run without hardware: scale indicator (TCP frames in the chosen parser
// profile, plus "Status SYes"/"Status SNo" alignment lines), barrier gate (OPEN/CLOSE answered
// "OK ..."), QR scanner (dials the client or listens for it), raw-port network printer (jobs to
// files), plate camera (HTTP JPEG snapshot) and stability sensor (WBMS start/stop over HTTP).
// This file, part of the device stand-in, parses the arguments and standard-input commands; the
// devices are the public classes beside it.
using System.Runtime.InteropServices;
using Stubs.Devices;

const string Usage = """
    usage: Devices [--scale PORT] [--protocol ID] [--interval MS] [--gate PORT]
                   [--scanner-mode server|client] [--scanner-port PORT] [--scanner-host HOST] [--delimiter TEXT]
                   [--printer PORT] [--print-dir DIR] [--camera PORT] [--wbms PORT]
      No device option: all on (5000, 5001, 6000, 9100, 8091, 8092); naming any runs only those.
      --scanner-mode is the client's ScannerMode: server = the stand-in dials the client, client = it listens.
      Protocols: 
    """;
const string Commands = """
    commands: w KG | motion | stable | Status SYes | Status SNo | line TEXT | scan CODE | plate [TEXT] | help | quit
    """;

var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (var i = 0; i < args.Length; i++)
{
    if (args[i] is "-h" or "--help") { Console.WriteLine(Usage + string.Join(", ", ScaleFrames.Protocols)); return 0; }
    if (!args[i].StartsWith("--") || i + 1 >= args.Length)
    {
        Console.Error.WriteLine($"bad argument '{args[i]}'\n{Usage}{string.Join(", ", ScaleFrames.Protocols)}");
        return 2;
    }
    opts[args[i][2..]] = args[++i];
}

string[] deviceKeys = ["scale", "gate", "scanner-mode", "scanner-port", "printer", "camera", "wbms"];
var all = !deviceKeys.Any(opts.ContainsKey);
int? PortOf(string key, int fallback) =>
    opts.TryGetValue(key, out var v) ? int.Parse(v) : all ? fallback : null;
void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");

ScaleServer? scale = null;
GateServer? gate = null;
ScannerPeer? scanner = null;
PrinterSink? printer = null;
CameraServer? camera = null;
WbmsServer? wbms = null;
try
{
    if (PortOf("scale", 5000) is { } scalePort)
    {
        scale = new ScaleServer(scalePort, opts.GetValueOrDefault("protocol", ScaleFrames.Default)) { Log = Log };
        if (opts.TryGetValue("interval", out var ms)) scale.IntervalMs = int.Parse(ms);
        scale.Start();
        Log($"scale:   listening on 127.0.0.1:{scale.Port}, protocol {scale.Protocol}, a frame every {scale.IntervalMs} ms");
    }
    if (PortOf("gate", 5001) is { } gatePort)
    {
        gate = new GateServer(gatePort) { Log = Log };
        gate.Start();
        Log($"gate:    listening on 127.0.0.1:{gate.Port}, answering each command line with \"OK <command>\"");
    }
    var scannerPort = PortOf("scanner-port", 6000) ?? (opts.ContainsKey("scanner-mode") ? 6000 : null);
    if (scannerPort is { } sp)
    {
        var mode = opts.GetValueOrDefault("scanner-mode", "server").ToLowerInvariant();
        var role = mode switch
        {
            "server" => ScannerRole.Dial,
            "client" => ScannerRole.Listen,
            _ => throw new ArgumentException($"--scanner-mode must be server or client, not '{mode}'"),
        };
        scanner = new ScannerPeer(role, sp, opts.GetValueOrDefault("scanner-host", "127.0.0.1")) { Log = Log };
        if (opts.TryGetValue("delimiter", out var d)) scanner.Delimiter = d.Replace(@"\r", "\r").Replace(@"\n", "\n").Replace(@"\t", "\t");
        scanner.Start();
        Log(role == ScannerRole.Dial
            ? $"scanner: dialling the client's scanner listener at {scanner.Host}:{scanner.Port} (client ScannerMode Server)"
            : $"scanner: listening on 127.0.0.1:{scanner.Port} for the client (client ScannerMode Client)");
    }
    if (PortOf("printer", 9100) is { } printerPort)
    {
        printer = new PrinterSink(printerPort, opts.GetValueOrDefault("print-dir", "print-out")) { Log = Log };
        printer.Start();
        Log($"printer: listening on 127.0.0.1:{printer.Port}, jobs saved in {printer.Folder}");
    }
    if (PortOf("camera", 8091) is { } cameraPort)
    {
        camera = new CameraServer(cameraPort) { Log = Log };
        camera.Start();
        Log($"camera:  http://127.0.0.1:{camera.Port}/snapshot.jpg (any GET path) serves a {camera.Jpeg.Length}-byte JPEG");
    }
    if (PortOf("wbms", 8092) is { } wbmsPort)
    {
        wbms = new WbmsServer(wbmsPort) { Log = Log };
        wbms.Start();
        Log($"wbms:    http://127.0.0.1:{wbms.Port} answers GET …/sensorStart and …/sensorStop ?deviceid=ID");
    }
}
catch (Exception ex) when (ex is ArgumentException or FormatException or System.Net.Sockets.SocketException)
{
    Console.Error.WriteLine($"cannot start: {ex.Message}");
    await StopAll();
    return 1;
}

var quit = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.TrySetResult(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.TrySetResult(); });
Console.WriteLine(Commands);

_ = Task.Run(async () =>
{
    // End of standard input leaves the devices running until Ctrl+C / SIGTERM.
    while (Console.ReadLine() is { } input)
    {
        var line = input.Trim();
        var space = line.IndexOf(' ');
        var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : line[(space + 1)..].Trim();
        try
        {
            switch (verb)
            {
                case "": break;
                case "quit" or "exit": quit.TrySetResult(); return;
                case "help" or "?": Console.WriteLine(Commands); break;
                case "w" or "weight" when scale is not null:
                    scale.Weight = decimal.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                    Log($"scale: weight {scale.Weight} kg, next frame: {Visible(scale.CurrentFrame())}");
                    break;
                case "motion" or "stable" when scale is not null:
                    scale.Stable = verb == "stable";
                    Log($"scale: {verb}, next frame: {Visible(scale.CurrentFrame())}");
                    break;
                case "status" when scale is not null: scale.SendLine(line); break;
                case "line" when scale is not null: scale.SendLine(rest); break;
                case "scan" when scanner is not null && rest.Length > 0: await scanner.ScanAsync(rest); break;
                case "plate" when camera is not null:
                    camera.Jpeg = rest.Length > 0 ? CameraServer.WithPlate(rest) : CameraServer.BlankJpeg;
                    Log(rest.Length > 0 ? $"camera: the snapshot now shows plate {rest}" : "camera: the snapshot is grey again (no plate)");
                    break;
                default: Console.WriteLine($"not understood (or that device is off): {line}\n{Commands}"); break;
            }
        }
        catch (FormatException) { Console.WriteLine($"not a number: {rest}"); }
    }
});

await quit.Task;
Log("stopping");
await StopAll();
Log("stopped");
return 0;

async Task StopAll()
{
    if (scale is not null) await scale.StopAsync();
    if (gate is not null) await gate.StopAsync();
    if (scanner is not null) await scanner.StopAsync();
    if (printer is not null) await printer.StopAsync();
    if (camera is not null) await camera.StopAsync();
    if (wbms is not null) await wbms.StopAsync();
}

static string Visible(string frame) => frame.Replace("\u0002", "<STX>").Replace("\u0003", "<ETX>");
