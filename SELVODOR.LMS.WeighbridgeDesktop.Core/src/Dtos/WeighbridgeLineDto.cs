/*
 * Configuration for one weighbridge line: its identity and enable flag, then settings for the
 * scale, scanner, gate, alignment sensor, printers and print routing. The scale and gate sections
 * hold both serial and TCP connection fields, and all of these sit side by side. Every property is
 * init-only, so a line's configuration is fixed once it is built. Nested sections and lists start
 * as new instances, and several mode strings carry defaults that apply when the source leaves them
 * unset. Print outputs name their printer by PrinterId text only, and nothing here checks that a
 * printer with that id exists.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class WeighbridgeLineDto
{
    public Guid Id { get; init; }
    public bool IsEnable { get; init; }
    public string WarehouseCode { get; init; } = string.Empty;
    public string GateArea { get; init; } = string.Empty;
    public string LineNo { get; init; } = string.Empty;
    public string LineName { get; init; } = string.Empty;

    /// <summary>
    /// Scale settings; ScaleMode is free text, so its accepted values are not limited by this type.
    /// </summary>
    public string ScaleMode { get; init; } = string.Empty;
    public string ScaleComPort { get; init; } = string.Empty;
    public int ScaleBaudRate { get; init; }
    public int ScaleDataBits { get; init; }
    public string ScaleParity { get; init; } = string.Empty;
    public string ScaleStopBits { get; init; } = string.Empty;
    public string ScaleHandshake { get; init; } = string.Empty;
    public int ScaleReadTimeoutMs { get; init; }
    public int ScaleWriteTimeoutMs { get; init; }
    public int ScaleReadIntervalMs { get; init; }
    public string ScaleTcpHost { get; init; } = string.Empty;
    public int ScaleTcpPort { get; init; }
    public string ScaleParserProfileId { get; init; } = string.Empty;
    public string ScaleAlignOkToken { get; init; } = string.Empty;
    public string ScaleAlignNotOkToken { get; init; } = string.Empty;

    /// <summary>
    /// Scanner mode defaults to "Server" when unset, while the other scanner fields default to
    /// empty or zero.
    /// </summary>
    public string ScannerMode { get; init; } = "Server";
    public string ScannerBindIp { get; init; } = string.Empty;
    public string ScannerHost { get; init; } = string.Empty;
    public int ScannerPort { get; init; }
    public string ScannerEncoding { get; init; } = string.Empty;
    public string ScannerDelimiter { get; init; } = string.Empty;
    public int ScannerMaxFrameLength { get; init; }

    /// <summary>
    /// Gate mode defaults to "PersistentWithAck"; the timeouts and delays default to zero when
    /// unset.
    /// </summary>
    public string GateCommandMode { get; init; } = "PersistentWithAck";
    public string GateTcpHost { get; init; } = string.Empty;
    public int GateTcpPort { get; init; }
    public int GateConnectTimeoutMs { get; init; }
    public int GateAckTimeoutMs { get; init; }
    public string GateOpenCommand { get; init; } = string.Empty;
    public string GateCloseCommand { get; init; } = string.Empty;
    public int GateOpenDelaySeconds { get; init; }
    public int GateAutoCloseSeconds { get; init; }

    /// <summary>
    /// When not assigned, these start as empty instances, so an unset section reads as its defaults
    /// instead of null.
    /// </summary>
    public LineAlignmentSensorPayload AlignmentSensor { get; init; } = new();
    public List<LinePrinterPayload> Printers { get; init; } = new();
    public LinePrintRoutingPayload PrintRouting { get; init; } = new();
}

/// <summary>
/// Carries only the line identifier.
/// </summary>
public sealed class WeighbridgeLineIdDto
{
    public Guid Id { get; init; }
}

/// <summary>
/// Alignment sensor settings with default mode, fail-safe rule and start and stop paths; the REST
/// check section starts as a new instance.
/// </summary>
public sealed class LineAlignmentSensorPayload
{
    public string Mode { get; init; } = "SerialToken";
    public string FailSafe { get; init; } = "BlockWhenUnknownOrNotOk";
    public LineAlignmentRestApiPayload RestApi { get; init; } = new();
    public string DeviceId { get; init; } = string.Empty;
    public string WbmsBaseUrl { get; init; } = string.Empty;
    public string WbmsStartPath { get; init; } = "/api/sensorStart";
    public string WbmsStopPath { get; init; } = "/api/sensorStop";
}

/// <summary>
/// Enabled defaults to false, so a new instance turns the check off; TimeoutMs defaults to 2000.
/// </summary>
public sealed class LineAlignmentRestApiPayload
{
    public bool Enabled { get; init; }
    public string BaseUrl { get; init; } = string.Empty;
    public string CheckPath { get; init; } = "/api/v1/com/stabilitystatus";
    public int TimeoutMs { get; init; } = 2000;
}

/// <summary>
/// Port defaults to 9100 and PaperWidthMm to 80 when the source leaves them unset.
/// </summary>
public sealed class LinePrinterPayload
{
    public string PrinterId { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Connection { get; init; } = string.Empty;
    public string Ip { get; init; } = string.Empty;
    public int Port { get; init; } = 9100;
    public int PaperWidthMm { get; init; } = 80;
    public string SpoolerName { get; init; } = string.Empty;
}

/// <summary>
/// Routing starts with an empty rule list.
/// </summary>
public sealed class LinePrintRoutingPayload
{
    public List<LinePrintRoutingRulePayload> Rules { get; init; } = new();
}

/// <summary>
/// A rule is identified by its TransactionFlow and GateArea text, and each rule lists its own
/// outputs.
/// </summary>
public sealed class LinePrintRoutingRulePayload
{
    public string TransactionFlow { get; init; } = string.Empty;
    public string GateArea { get; init; } = string.Empty;
    public List<LinePrintOutputPayload> Outputs { get; init; } = new();
}

/// <summary>
/// Copies defaults to 1; PrinterId is matched against LinePrinterPayload.PrinterId only by its
/// text.
/// </summary>
public sealed class LinePrintOutputPayload
{
    public string DocType { get; init; } = string.Empty;
    public string PrinterId { get; init; } = string.Empty;
    public int Copies { get; init; } = 1;
}
