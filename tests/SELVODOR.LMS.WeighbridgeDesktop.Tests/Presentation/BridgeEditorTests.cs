/*
 * Checks that one fully filled server line survives both conversions out of the bridge editor. The
 * DTO is loaded with BridgeEditorViewModel.FromDto. The same editor then produces a request DTO
 * with ToRequestDto and a typed bridge config with ToConfig. Lower-case mode, parity and printer
 * type strings must come out with canonical casing in the request and as enum values in the
 * config. Gaps such as a spooler printer's address or an output's copy count must be filled with
 * defaults.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Presentation;

public class BridgeEditorTests
{
    [Fact]
    public void A_server_line_survives_FromDto_then_ToRequestDto_and_ToConfig_with_enum_names_mapped()
    {
        var id = Guid.NewGuid();
        // A few strings are lower-case (serial, even, client, standard) while the rest already use
        // canonical names. The assertions below expect the lower-case ones to be normalised and
        // the others copied through unchanged.
        var dto = new WeighbridgeLineDto
        {
            Id = id, IsEnable = false, WarehouseCode = "WH01", GateArea = "In", LineNo = "L7", LineName = "Bridge Seven",
            ScaleMode = "serial", ScaleComPort = "COM4", ScaleBaudRate = 19200, ScaleDataBits = 7, ScaleParity = "even",
            ScaleStopBits = "Two", ScaleHandshake = "RequestToSend", ScaleReadTimeoutMs = 700, ScaleWriteTimeoutMs = 800,
            ScaleReadIntervalMs = 300, ScaleTcpHost = "10.0.0.7", ScaleTcpPort = 4001, ScaleParserProfileId = "profile-x",
            ScaleAlignOkToken = "OK!", ScaleAlignNotOkToken = "NO!",
            ScannerMode = "client", ScannerBindIp = "10.0.0.8", ScannerHost = "10.0.0.9", ScannerPort = 6007,
            ScannerEncoding = "UTF8", ScannerDelimiter = "\\n", ScannerMaxFrameLength = 128,
            GateCommandMode = "ConnectPerCommand", GateTcpHost = "10.0.0.10", GateTcpPort = 5017, GateConnectTimeoutMs = 1500,
            GateAckTimeoutMs = 900, GateOpenCommand = "UP\r\n", GateCloseCommand = "DOWN\r\n", GateOpenDelaySeconds = 2, GateAutoCloseSeconds = 30,
            AlignmentSensor = new()
            {
                Mode = "RestApi", FailSafe = "AllowWhenUnknown", DeviceId = "WH01-IN-L07", WbmsBaseUrl = "http://wbms:9000",
                WbmsStartPath = "/start", WbmsStopPath = "/stop",
                RestApi = new() { BaseUrl = "http://sensor:8080", CheckPath = "/check", TimeoutMs = 1200 },
            },
            Printers =
            [
                new() { PrinterId = "PRN-01", Type = "EscPosThermal", Connection = "Network", Ip = "10.0.0.20", Port = 9101, PaperWidthMm = 58 },
                new() { PrinterId = "PRN-02", Type = "standard", Connection = "WindowsSpooler", SpoolerName = "Office A4", PaperWidthMm = 210 },
            ],
            PrintRouting = new()
            {
                Rules =
                [
                    new() { TransactionFlow = "Outbound", GateArea = "In", Outputs = [new() { DocType = "DeliveryNote", PrinterId = "PRN-02", Copies = 2 }] },
                    new() { TransactionFlow = "WeighingService", GateArea = "Out", Outputs = [new() { DocType = "WeighSlip", PrinterId = "PRN-01" }] },
                ],
            },
        };

        // displayId becomes the config's BridgeId (3 below), and the DTO's Guid becomes its
        // LineId.
        var editor = BridgeEditorViewModel.FromDto(dto, displayId: 3);
        // The printer picker lists the printer ids in DTO order.
        Assert.Equal(["PRN-01", "PRN-02"], editor.PrinterIdOptions);
        // Both routing outputs name printers present in Printers (PRN-02 and PRN-01), and no
        // routing warning is raised.
        Assert.False(editor.HasPrintRoutingWarning);

        var request = editor.ToRequestDto();
        // Non-strict equivalence compares only the members named here, so printers and routing are
        // checked separately below. AlignmentRestApiEnabled is expected true for a RestApi-mode
        // sensor that carries a RestApi block.
        Assert.Equivalent(new
        {
            dto.WarehouseCode, dto.GateArea, dto.LineNo, dto.LineName, IsEnable = false,
            ScaleMode = "Serial", dto.ScaleComPort, dto.ScaleBaudRate, dto.ScaleDataBits, ScaleParity = "Even", dto.ScaleStopBits,
            dto.ScaleHandshake, dto.ScaleReadTimeoutMs, dto.ScaleWriteTimeoutMs, dto.ScaleReadIntervalMs, dto.ScaleTcpHost,
            dto.ScaleTcpPort, dto.ScaleParserProfileId, dto.ScaleAlignOkToken, dto.ScaleAlignNotOkToken,
            ScannerMode = "Client", dto.ScannerBindIp, dto.ScannerHost, dto.ScannerPort, dto.ScannerEncoding, dto.ScannerDelimiter,
            dto.ScannerMaxFrameLength, dto.GateCommandMode, dto.GateTcpHost, dto.GateTcpPort, dto.GateConnectTimeoutMs,
            dto.GateAckTimeoutMs, dto.GateOpenCommand, dto.GateCloseCommand, dto.GateOpenDelaySeconds, dto.GateAutoCloseSeconds,
            AlignmentSensorMode = "RestApi", AlignmentFailSafe = "AllowWhenUnknown", AlignmentRestApiEnabled = true,
            AlignmentRestApiBaseUrl = "http://sensor:8080", AlignmentRestApiCheckPath = "/check", AlignmentRestApiTimeoutMs = 1200,
            AlignmentDeviceId = "WH01-IN-L07", AlignmentWbmsBaseUrl = "http://wbms:9000", AlignmentWbmsStartPath = "/start",
            AlignmentWbmsStopPath = "/stop",
        }, request);
        // strict: true also fails if the request printer has a member the DTO printer lacks; this
        // printer's strings are already canonical, so it must come through unchanged.
        Assert.Equivalent(dto.Printers[0], request.Printers[0], strict: true);
        // This printer is compared field by field because its type changes from "standard" to
        // "Standard".
        Assert.Equal(("Standard", "WindowsSpooler", "Office A4"), (request.Printers[1].Type, request.Printers[1].Connection, request.Printers[1].SpoolerName));
        Assert.Equivalent(dto.PrintRouting, request.PrintRouting, strict: true);

        var config = editor.ToConfig();
        // String fields become enums here, e.g. "In" becomes GateArea.In and "serial" becomes
        // ScaleMode.Serial.
        Assert.Equivalent(new
        {
            BridgeId = 3, LineId = (Guid?)id, IsEnable = false, GateArea = GateArea.In, ScaleMode = ScaleMode.Serial,
            ScaleParity = ScaleParity.Even, ScaleStopBits = ScaleStopBits.Two, ScaleHandshake = ScaleHandshake.RequestToSend,
            ScannerMode = ScannerConnectionMode.Client, GateCommandMode = GateCommandMode.ConnectPerCommand, dto.GateTcpPort,
        }, config);
        Assert.Equal((AlignmentSensorMode.RestApi, AlignmentFailSafe.AllowWhenUnknown, true, "http://sensor:8080", "WH01-IN-L07"),
            (config.AlignmentSensor.Mode, config.AlignmentSensor.FailSafe, config.AlignmentSensor.RestApi.Enabled,
             config.AlignmentSensor.RestApi.BaseUrl, config.AlignmentSensor.DeviceId));
        Assert.Equal([(PrinterType.EscPosThermal, PrinterConnection.Network, "10.0.0.20", 9101), (PrinterType.Standard, PrinterConnection.WindowsSpooler, "", 9100)],
            config.Printers.Select(p => (p.Type, p.Connection, p.Ip, p.Port)));
        // Each rule's GateArea becomes its print stage: "In" gives WbIn and "Out" gives WbOut. The
        // WeighSlip output set no Copies and gets 1.
        Assert.Equal([(PrintTransactionFlow.Outbound, PrintStage.WbIn, PrintDocType.DeliveryNote, "PRN-02", 2), (PrintTransactionFlow.WeighingService, PrintStage.WbOut, PrintDocType.WeighSlip, "PRN-01", 1)],
            config.PrintRouting.Rules.Select(r => (r.TransactionFlow, r.Stage, r.Outputs.Single().DocType, r.Outputs.Single().PrinterId, r.Outputs.Single().Copies)));
    }
}
