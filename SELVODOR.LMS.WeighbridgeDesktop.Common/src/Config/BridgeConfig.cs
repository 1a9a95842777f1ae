using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>
/// Local machine identity and configuration: what this bridge is, how its devices connect,
/// and where it is allowed to print.
/// </summary>
public sealed class BridgeConfig
{
    /// <summary>
    /// Defaults below describe a TCP scale on the local machine; a fresh config needs no edits to
    /// start against a local simulator.
    /// </summary>
    public int BridgeId { get; set; } = 1;
    public string BridgeName { get; set; } = "Bridge 1";
    public string WarehouseCode { get; set; } = string.Empty;
    public string LineNo { get; set; } = string.Empty;
    public bool IsEnable { get; set; } = true;
    public Guid? LineId { get; set; }
    /// <summary>
    /// Used when no operation mode is chosen for a weigh; Inbound unless set.
    /// </summary>
    public OperationMode DefaultOperationMode { get; set; } = OperationMode.Inbound;

    /// <summary>Physical weighbridge serial settings (scale COM port).</summary>
    public string ScaleComPort { get; set; } = "COM1";
    /// <summary>
    /// Serial fields are read only when ScaleMode is Serial; with the default Tcp mode the host and
    /// port below apply.
    /// </summary>
    public int ScaleBaudRate { get; set; } = 9600;
    public int ScaleDataBits { get; set; } = 8;
    /// <summary>Serial scale line read timeout.</summary>
    public int ScaleReadTimeoutMs { get; set; } = 500;
    public int ScaleWriteTimeoutMs { get; set; } = 500;
    public int ScaleReadIntervalMs { get; set; } = 200;
    public ScaleMode ScaleMode { get; set; } = ScaleMode.Tcp;
    public string ScaleTcpHost { get; set; } = "localhost";
    public int ScaleTcpPort { get; set; } = 5000;

    /// <summary>Scale parser profile id.</summary>
    public string ScaleParserProfileId { get; set; } = "default";
    public ScaleParity ScaleParity { get; set; } = ScaleParity.None;
    public ScaleStopBits ScaleStopBits { get; set; } = ScaleStopBits.One;
    public ScaleHandshake ScaleHandshake { get; set; } = ScaleHandshake.None;

    /// <summary>COM port alignment sensor plain text tokens.</summary>
    public string ScaleAlignOkToken { get; set; } = "Status SYes";
    public string ScaleAlignNotOkToken { get; set; } = "Status SNo";

    /// <summary>Bridge scanner connection. Default: desktop listens for the scanner.</summary>
    public ScannerConnectionMode ScannerMode { get; set; } = ScannerConnectionMode.Server;
    public string ScannerBindIp { get; set; } = "0.0.0.0";
    public string ScannerHost { get; set; } = string.Empty;
    public int ScannerPort { get; set; } = 6000;
    public string ScannerEncoding { get; set; } = "ASCII";
    /// <summary>
    /// Frames end at this delimiter; a frame longer than ScannerMaxFrameLength characters or idle
    /// past ScannerFrameTimeoutMs is treated as incomplete.
    /// </summary>
    public string ScannerDelimiter { get; set; } = "\r\n";
    public int ScannerFrameTimeoutMs { get; set; } = 250;
    public int ScannerMaxFrameLength { get; set; } = 512;

    public string GateTcpHost { get; set; } = "localhost";
    public int GateTcpPort { get; set; } = 5001;
    public int GateConnectTimeoutMs { get; set; } = 3000;
    /// <summary>
    /// Ack timeout matters in PersistentWithAck mode, where each command waits for a reply on the
    /// open connection.
    /// </summary>
    public int GateAckTimeoutMs { get; set; } = 2000;
    public string GateOpenCommand { get; set; } = "OPEN\r\n";
    public string GateCloseCommand { get; set; } = "CLOSE\r\n";
    public GateCommandMode GateCommandMode { get; set; } = GateCommandMode.PersistentWithAck;
    /// <summary>Which physical lane this station controls: In gate or Out gate.</summary>
    public GateArea GateArea { get; set; } = GateArea.Out;
    /// <summary>
    /// Zero means no open delay and no auto close.
    /// </summary>
    public int GateOpenDelaySeconds { get; set; }
    public int GateAutoCloseSeconds { get; set; }

    public AlignmentSensorConfig AlignmentSensor { get; set; } = new();
    public PlateRecognizerConfig PlateRecognizer { get; set; } = new();
    /// <summary>
    /// PrintRouting rules point at entries here by PrinterId, so renaming a PrinterId breaks routes
    /// that still use the old key.
    /// </summary>
    public List<PrinterConfig> Printers { get; set; } = new();
    /// <summary>"Where to print" rules per transaction flow and station stage.</summary>
    public PrintRoutingConfig PrintRouting { get; set; } = new();
}
