/*
 * Maps one weighbridge line between its persisted row, the editor's bindable fields, the save
 * payload and the runtime config. FromDto copies a WeighbridgeLineDto into a new editor, parsing
 * the enum-typed settings from strings, then loads the printer and routing-rule child editors and
 * wires them up. ToRequestDto turns enums back into strings with ToString and sends MasterIsEnable
 * as the enabled flag. ToConfig keeps enums typed and uses IsEnable instead, and also fills
 * settings that neither FromDto nor ToRequestDto touches, such as the plate recognizer, the
 * scanner frame timeout and the REST username and password, from whatever the editor holds.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

/// <summary>
/// One weighbridge line bound to the Configuration editor grid. Seeded from a
/// <see cref="WeighbridgeLineDto"/>, and rendered back into a
/// <see cref="WeighbridgeLineRequestDto"/> for save. The domain
/// <see cref="SELVODOR.LMS.WeighbridgeDesktop.Common.Config.BridgeConfig"/> is produced from
/// this in <see cref="ToConfig"/>.
/// </summary>
public sealed partial class BridgeEditorViewModel : ObservableObject
{
    /// <summary>
    /// Creates an editor view model seeded from a persisted line row, keeping the visible
    /// list-position id in <paramref name="displayId"/> (distinct from the DB Guid key).
    /// </summary>
    public static BridgeEditorViewModel FromDto(WeighbridgeLineDto d, int displayId)
    {
        // The initializer sets both IsEnable and MasterIsEnable from the same d.IsEnable, so the
        // two flags start equal and only diverge through later edits. BridgeId takes the caller's
        // displayId rather than anything from the row. For example, FromDto(d, 3) yields BridgeId
        // 3 while Id still holds d.Id. Enum.Parse with ignoreCase accepts a stored string that
        // differs from a member name only in letter case. A string that matches no member, or a
        // null one, throws, so one bad column fails the whole load. ScannerMode and
        // GateCommandMode go through their own parse helpers instead of Enum.Parse.
        var vm = new BridgeEditorViewModel
        {
            Id = d.Id,
            WarehouseCode = d.WarehouseCode,
            LineGateArea = d.GateArea,
            LineNo = d.LineNo,
            BridgeId = displayId,
            BridgeName = d.LineName,
            IsEnable = d.IsEnable,
            MasterIsEnable = d.IsEnable,
            ScaleMode = Enum.Parse<ScaleMode>(d.ScaleMode, ignoreCase: true),
            ScaleComPort = d.ScaleComPort,
            ScaleBaudRate = d.ScaleBaudRate,
            ScaleParity = Enum.Parse<ScaleParity>(d.ScaleParity, ignoreCase: true),
            ScaleDataBits = d.ScaleDataBits,
            ScaleStopBits = Enum.Parse<ScaleStopBits>(d.ScaleStopBits, ignoreCase: true),
            ScaleHandshake = Enum.Parse<ScaleHandshake>(d.ScaleHandshake, ignoreCase: true),
            ScaleReadTimeoutMs = d.ScaleReadTimeoutMs,
            ScaleWriteTimeoutMs = d.ScaleWriteTimeoutMs,
            ScaleReadIntervalMs = d.ScaleReadIntervalMs,
            ScaleTcpHost = d.ScaleTcpHost,
            ScaleTcpPort = d.ScaleTcpPort,
            ScaleParserProfileId = d.ScaleParserProfileId,
            ScaleAlignOkToken = d.ScaleAlignOkToken,
            ScaleAlignNotOkToken = d.ScaleAlignNotOkToken,
            ScannerMode = ParseScannerMode(d.ScannerMode),
            ScannerBindIp = d.ScannerBindIp,
            ScannerHost = d.ScannerHost,
            ScannerPort = d.ScannerPort,
            ScannerEncoding = d.ScannerEncoding,
            ScannerDelimiter = d.ScannerDelimiter,
            ScannerMaxFrameLength = d.ScannerMaxFrameLength,
            GateCommandMode = ParseGateCommandMode(d.GateCommandMode),
            GateTcpHost = d.GateTcpHost,
            GateTcpPort = d.GateTcpPort,
            GateConnectTimeoutMs = d.GateConnectTimeoutMs,
            GateAckTimeoutMs = d.GateAckTimeoutMs,
            GateOpenCommand = d.GateOpenCommand,
            GateCloseCommand = d.GateCloseCommand,
            GateOpenDelaySeconds = d.GateOpenDelaySeconds,
            GateAutoCloseSeconds = d.GateAutoCloseSeconds,
            AlignmentMode = Enum.Parse<AlignmentSensorMode>(d.AlignmentSensor.Mode, ignoreCase: true),
            AlignmentFailSafe = Enum.Parse<AlignmentFailSafe>(d.AlignmentSensor.FailSafe, ignoreCase: true),
            AlignmentRestApiBaseUrl = d.AlignmentSensor.RestApi.BaseUrl,
            AlignmentRestApiCheckPath = d.AlignmentSensor.RestApi.CheckPath,
            AlignmentRestApiTimeoutMs = d.AlignmentSensor.RestApi.TimeoutMs,
            AlignmentDeviceId = d.AlignmentSensor.DeviceId,
            AlignmentWbmsBaseUrl = d.AlignmentSensor.WbmsBaseUrl,
            AlignmentWbmsStartPath = d.AlignmentSensor.WbmsStartPath,
            AlignmentWbmsStopPath = d.AlignmentSensor.WbmsStopPath,
        };

        // Child collections are filled after the initializer has built the editor. Each printer
        // row becomes its own editor, added in the order the DTO lists them.
        foreach (var printer in d.Printers)
        {
            // Each printer row is mapped by PrinterEditorViewModel.FromDto. The resulting editor
            // is later written back through ToRequestPayload in ToRequestDto and through ToConfig.
            vm.Printers.Add(PrinterEditorViewModel.FromDto(printer));
        }

        // Routing rules are appended in DTO order. This loop does not watch them;
        // SeedPrintRoutingRules does that after every rule is present.
        foreach (var rule in d.PrintRouting.Rules)
        {
            // Each rule is converted by PrintRoutingRuleEditorViewModel.FromDto. ToRequestDto and
            // ToConfig later map it back through its own ToRequestPayload and ToConfig.
            vm.PrintRoutingRules.Add(PrintRoutingRuleEditorViewModel.FromDto(rule));
        }

        // Both post-load steps run only after the printers and rules loops have finished, so each
        // one works over the complete lists rather than a partial load. Printer id options are
        // synced before the routing rules are seeded.
        vm.SyncPrinterIdOptions();
        // This is the only place in this file that calls the rule-seeding step, which finishes
        // wiring the rules that were just loaded.
        vm.SeedPrintRoutingRules();

        // The returned editor already has its children, watchers, option lists and validation
        // state in place.
        return vm;
    }

    /// <summary>Renders this editor's fields into the Service upsert payload.</summary>
    public WeighbridgeLineRequestDto ToRequestDto() => new()
    {
        WarehouseCode = WarehouseCode,
        GateArea = LineGateArea,
        LineNo = LineNo,
        LineName = BridgeName,
        IsEnable = MasterIsEnable,
        ScaleMode = ScaleMode.ToString(),
        ScaleComPort = ScaleComPort,
        ScaleBaudRate = ScaleBaudRate,
        ScaleParity = ScaleParity.ToString(),
        ScaleDataBits = ScaleDataBits,
        ScaleStopBits = ScaleStopBits.ToString(),
        ScaleHandshake = ScaleHandshake.ToString(),
        ScaleReadTimeoutMs = ScaleReadTimeoutMs,
        ScaleWriteTimeoutMs = ScaleWriteTimeoutMs,
        ScaleReadIntervalMs = ScaleReadIntervalMs,
        ScaleTcpHost = ScaleTcpHost,
        ScaleTcpPort = ScaleTcpPort,
        ScaleParserProfileId = ScaleParserProfileId,
        ScaleAlignOkToken = ScaleAlignOkToken,
        ScaleAlignNotOkToken = ScaleAlignNotOkToken,
        ScannerMode = ScannerMode.ToString(),
        ScannerBindIp = ScannerBindIp,
        ScannerHost = ScannerHost,
        ScannerPort = ScannerPort,
        ScannerEncoding = ScannerEncoding,
        ScannerDelimiter = ScannerDelimiter,
        ScannerMaxFrameLength = ScannerMaxFrameLength,
        GateCommandMode = GateCommandMode.ToString(),
        GateTcpHost = GateTcpHost,
        GateTcpPort = GateTcpPort,
        GateConnectTimeoutMs = GateConnectTimeoutMs,
        GateAckTimeoutMs = GateAckTimeoutMs,
        GateOpenCommand = GateOpenCommand,
        GateCloseCommand = GateCloseCommand,
        GateOpenDelaySeconds = GateOpenDelaySeconds,
        GateAutoCloseSeconds = GateAutoCloseSeconds,
        AlignmentSensorMode = AlignmentMode.ToString(),
        AlignmentFailSafe = AlignmentFailSafe.ToString(),
        AlignmentRestApiEnabled = IsAlignmentSensorSectionVisible,
        AlignmentRestApiBaseUrl = AlignmentRestApiBaseUrl,
        AlignmentRestApiCheckPath = AlignmentRestApiCheckPath,
        AlignmentRestApiTimeoutMs = AlignmentRestApiTimeoutMs,
        AlignmentDeviceId = AlignmentDeviceId,
        AlignmentWbmsBaseUrl = AlignmentWbmsBaseUrl,
        AlignmentWbmsStartPath = AlignmentWbmsStartPath,
        AlignmentWbmsStopPath = AlignmentWbmsStopPath,
        Printers = Printers.Select(p => p.ToRequestPayload()).ToList(),
        PrintRouting = new LinePrintRoutingPayload
        {
            Rules = PrintRoutingRules.Select(r => r.ToRequestPayload()).ToList(),
        },
    };

    /// <summary>
    /// Renders this editor's fields into the domain <see cref="BridgeConfig"/>.
    /// </summary>
    public BridgeConfig ToConfig() => new()
    {
        BridgeId = BridgeId,
        LineId = Id,
        IsEnable = IsEnable,
        WarehouseCode = WarehouseCode,
        LineNo = LineNo,
        BridgeName = BridgeName,
        GateArea = ParseGateArea(LineGateArea),
        ScaleMode = ScaleMode,
        ScaleComPort = ScaleComPort,
        ScaleBaudRate = ScaleBaudRate,
        ScaleParity = ScaleParity,
        ScaleDataBits = ScaleDataBits,
        ScaleStopBits = ScaleStopBits,
        ScaleHandshake = ScaleHandshake,
        ScaleReadTimeoutMs = ScaleReadTimeoutMs,
        ScaleWriteTimeoutMs = ScaleWriteTimeoutMs,
        ScaleReadIntervalMs = ScaleReadIntervalMs,
        ScaleTcpHost = ScaleTcpHost,
        ScaleTcpPort = ScaleTcpPort,
        ScaleParserProfileId = ScaleParserProfileId,
        ScaleAlignOkToken = ScaleAlignOkToken,
        ScaleAlignNotOkToken = ScaleAlignNotOkToken,
        ScannerMode = ScannerMode,
        ScannerBindIp = ScannerBindIp,
        ScannerHost = ScannerHost,
        ScannerPort = ScannerPort,
        ScannerEncoding = ScannerEncoding,
        ScannerDelimiter = ScannerDelimiter,
        ScannerFrameTimeoutMs = ScannerFrameTimeoutMs,
        ScannerMaxFrameLength = ScannerMaxFrameLength,
        GateTcpHost = GateTcpHost,
        GateCommandMode = GateCommandMode,
        GateTcpPort = GateTcpPort,
        GateConnectTimeoutMs = GateConnectTimeoutMs,
        GateAckTimeoutMs = GateAckTimeoutMs,
        GateOpenCommand = GateOpenCommand,
        GateCloseCommand = GateCloseCommand,
        GateOpenDelaySeconds = GateOpenDelaySeconds,
        GateAutoCloseSeconds = GateAutoCloseSeconds,
        AlignmentSensor = new AlignmentSensorConfig
        {
            Mode = AlignmentMode,
            FailSafe = AlignmentFailSafe,
            RestApi = new AlignmentRestApiConfig
            {
                Enabled = IsAlignmentSensorSectionVisible,
                BaseUrl = AlignmentRestApiBaseUrl,
                CheckPath = AlignmentRestApiCheckPath,
                TimeoutMs = AlignmentRestApiTimeoutMs,
                Username = AlignmentRestApiUsername,
                Password = AlignmentRestApiPassword,
            },
            DeviceId = AlignmentDeviceId,
            WbmsBaseUrl = AlignmentWbmsBaseUrl,
            WbmsStartPath = AlignmentWbmsStartPath,
            WbmsStopPath = AlignmentWbmsStopPath,
        },
        PlateRecognizer = new PlateRecognizerConfig
        {
            Enabled = PlateEnabled,
            SnapshotUrl = PlateSnapshotUrl,
            TimeoutMs = PlateTimeoutMs,
            FailSafe = PlateFailSafe,
            AppliesTo = PlateAppliesTo,
            MinConfidencePct = PlateMinConfidencePct,
            MaxRetry = PlateMaxRetry,
        },
        Printers = Printers.Select(p => p.ToConfig()).ToList(),
        PrintRouting = new PrintRoutingConfig
        {
            Rules = PrintRoutingRules.Select(r => r.ToConfig()).ToList(),
        },
    };

    /// <summary>
    /// Finishes setting up the routing rules that FromDto loaded, as one ordered pass. It watches
    /// each existing rule, rebuilds the output printer options, validates the rule set, and then
    /// notifies the empty-state binding.
    /// </summary>
    private void SeedPrintRoutingRules()
    {
        // Rules added in FromDto are watched here, once each, in list order. A rule already in the
        // collection is never skipped by this loop.
        foreach (var r in PrintRoutingRules)
        {
            // WatchRule is applied to each rule before the option binding and validation that
            // follow, so all of them run against rules that are already watched.
            WatchRule(r);
        }

        // The output printer options are bound after every rule is watched. This uses the printer
        // id options that FromDto synced just before calling this method.
        BindOutputPrinterIdOptions();
        // Validation runs only once options and watchers are in place, so it checks the fully
        // loaded rule set instead of each rule as it arrives.
        ValidatePrintRoutingRules();
        // The change for ShowPrintRoutingEmptyState is raised by hand after the load. This makes
        // any binding re-read it now that the rules collection has been filled.
        OnPropertyChanged(nameof(ShowPrintRoutingEmptyState));
    }
}
