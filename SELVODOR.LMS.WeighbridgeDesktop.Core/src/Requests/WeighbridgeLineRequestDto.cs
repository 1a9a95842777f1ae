/*
 * Describes one weighbridge line's full device setup: its identity within a warehouse and gate
 * area, the scale link, the scanner listener, the gate controller, the alignment readiness check
 * and printer routing. Every property is init-only and most carry a default, so a request that
 * sets only the identity fields still carries a complete configuration. Each device group pairs a
 * mode string with host, port and timing values.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>Body for POST /weighbridge-lines/config.</summary>
public sealed class WeighbridgeLineRequestDto
{
    /// <summary>
    /// Identity fields default to empty, while IsEnable defaults to true, so a line is enabled
    /// unless the caller sets it false.
    /// </summary>
    public string WarehouseCode { get; init; } = string.Empty;
    public string GateArea { get; init; } = string.Empty;
    public string LineNo { get; init; } = string.Empty;
    public string LineName { get; init; } = string.Empty;
    public bool IsEnable { get; init; } = true;

    /// <summary>
    /// ScaleMode defaults to "Tcp", yet the serial fields below also carry defaults (COM1, 9600, no
    /// parity, 8 data bits, one stop bit), so both transports always hold values.
    /// </summary>
    public string ScaleMode { get; init; } = "Tcp";
    public string ScaleComPort { get; init; } = "COM1";
    public int ScaleBaudRate { get; init; } = 9600;
    public string ScaleParity { get; init; } = "None";
    public int ScaleDataBits { get; init; } = 8;
    public string ScaleStopBits { get; init; } = "One";
    public string ScaleHandshake { get; init; } = "None";
    public int ScaleReadTimeoutMs { get; init; } = 500;
    public int ScaleWriteTimeoutMs { get; init; } = 500;
    public int ScaleReadIntervalMs { get; init; } = 200;
    public string ScaleTcpHost { get; init; } = "localhost";
    public int ScaleTcpPort { get; init; } = 5000;
    public string ScaleParserProfileId { get; init; } = "default";
    public string ScaleAlignOkToken { get; init; } = "Status SYes";
    public string ScaleAlignNotOkToken { get; init; } = "Status SNo";

    public string ScannerMode { get; init; } = "Server";
    public string ScannerBindIp { get; init; } = "0.0.0.0";
    public string ScannerHost { get; init; } = string.Empty;
    public int ScannerPort { get; init; } = 6000;
    public string ScannerEncoding { get; init; } = "ASCII";
    /// <summary>
    /// The default delimiter is the two-character CR LF sequence, and the default frame length cap
    /// is 512.
    /// </summary>
    public string ScannerDelimiter { get; init; } = "\r\n";
    public int ScannerMaxFrameLength { get; init; } = 512;

    public string GateCommandMode { get; init; } = "PersistentWithAck";
    public string GateTcpHost { get; init; } = "localhost";
    public int GateTcpPort { get; init; } = 5001;
    public int GateConnectTimeoutMs { get; init; } = 3000;
    public int GateAckTimeoutMs { get; init; } = 2000;
    /// <summary>
    /// GateOpenDelaySeconds and GateAutoCloseSeconds have no initializer, so they start at 0.
    /// </summary>
    public int GateOpenDelaySeconds { get; init; }
    public int GateAutoCloseSeconds { get; init; }
    /// <summary>
    /// The default open and close commands end in CR LF, the same sequence as the scanner
    /// delimiter.
    /// </summary>
    public string GateOpenCommand { get; init; } = "OPEN\r\n";
    public string GateCloseCommand { get; init; } = "CLOSE\r\n";

    /// <summary>Align Test readiness. Disuplai dari
    /// <c>WeighbridgeSettings.AlignTest*</c>; null saat legacy clients tidak mengirimkan field ini
    /// (server fallback ke default <c>DefaultAlignTest*</c> di service).</summary>
    public string AlignmentSensorMode { get; init; } = "SerialToken";
    public string AlignmentFailSafe { get; init; } = "BlockWhenUnknownOrNotOk";
    /// <summary>
    /// The paths have defaults, but the base URLs and AlignmentDeviceId default to empty.
    /// </summary>
    public string AlignmentRestApiBaseUrl { get; init; } = string.Empty;
    public string AlignmentRestApiCheckPath { get; init; } = "/api/v1/com/stabilitystatus";
    /// <summary>Gunakan REST API sebagai pengganti serial readiness saat AlignTestRestApiEnabled=true.</summary>
    public bool AlignmentRestApiEnabled { get; init; }
    /// <summary>
    /// The flag above has no initializer and so starts false; the REST timeout defaults to 2000.
    /// </summary>
    public int AlignmentRestApiTimeoutMs { get; init; } = 2000;
    public string AlignmentDeviceId { get; init; } = string.Empty;
    public string AlignmentWbmsBaseUrl { get; init; } = string.Empty;
    public string AlignmentWbmsStartPath { get; init; } = "/api/sensorStart";
    public string AlignmentWbmsStopPath { get; init; } = "/api/sensorStop";

    /// <summary>Printer inventory + routing per line. Null fields ⇒
    /// ProofPrint disabled (operator harus assign di Settings). UI yang menjaga invariant 1 printer/role.</summary>
    public List<LinePrinterPayload> Printers { get; init; } = new();
    /// <summary>
    /// PrintRouting starts as a new payload and Printers as an empty list, so neither is null
    /// unless a caller sets it so.
    /// </summary>
    public LinePrintRoutingPayload PrintRouting { get; init; } = new();
}
