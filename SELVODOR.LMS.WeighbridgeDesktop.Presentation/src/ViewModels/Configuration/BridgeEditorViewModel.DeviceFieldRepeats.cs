/*
 * Holds a bridge's editable device settings as bindable properties: scale alignment tokens,
 * scanner connection and framing, captured scanner traffic, per-device validation messages, gate
 * commands and timing, and plate snapshot options. The toolkit generates each property body, which
 * raises PropertyChanged only when the new value differs from the stored one. Some properties also
 * raise notifications for dependent read-only properties, so bindings on those refresh when their
 * source changes.
 */
using System.Net.NetworkInformation;
using CommunityToolkit.Mvvm.ComponentModel;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

public sealed partial class BridgeEditorViewModel : ObservableObject
{
    [ObservableProperty] public partial string ScaleAlignOkToken { get; set; }
    [ObservableProperty] public partial string ScaleAlignNotOkToken { get; set; }
    /// <summary>
    /// Changing the mode also notifies IsScannerClientMode, so anything bound to it is re-read.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsScannerClientMode))] public partial ScannerConnectionMode ScannerMode { get; set; }
    [ObservableProperty] public partial string ScannerBindIp { get; set; }
    [ObservableProperty] public partial string ScannerHost { get; set; }
    [ObservableProperty] public partial int ScannerPort { get; set; }
    [ObservableProperty] public partial string ScannerEncoding { get; set; }
    [ObservableProperty] public partial string ScannerDelimiter { get; set; }
    [ObservableProperty] public partial int ScannerMaxFrameLength { get; set; }
    [ObservableProperty] public partial int ScannerFrameTimeoutMs { get; set; }
    /// <summary>
    /// Toggling this also notifies ScannerListenLabel, so the bound label follows the listening
    /// state.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ScannerListenLabel))] public partial bool IsListeningToScanner { get; set; }
    /// <summary>
    /// A changed traffic text also notifies HasScannerTraffic.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasScannerTraffic))] public partial string ScannerTraffic { get; set; }
    /// <summary>
    /// Both this and SuggestedDelimiter notify CanApplySuggestedDelimiter, so it is re-read when
    /// either input changes.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanApplySuggestedDelimiter))] public partial string ScannerTrafficVerdict { get; set; }
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanApplySuggestedDelimiter))] [NotifyPropertyChangedFor(nameof(ApplyDelimiterLabel))] public partial string? SuggestedDelimiter { get; set; }

    /// <summary>
    /// Message properties like this one are nullable, while the setting strings above are declared
    /// non-nullable.
    /// </summary>
    [ObservableProperty] public partial string? ScalePortError { get; set; }

    /// <summary>
    /// Hint shown beside the scale COM port, kept separate from ScalePortError.
    /// </summary>
    [ObservableProperty] public partial string? ScaleComPortNote { get; set; }
    [ObservableProperty] public partial string? ScannerPortError { get; set; }
    [ObservableProperty] public partial string? ScannerBindIpWarning { get; set; }
    
    [ObservableProperty] public partial string? GatePortError { get; set; }
    
    /// <summary>
    /// Assigning a gate setting its current value raises no change notification, because the
    /// generated setter compares old and new values.
    /// </summary>
    [ObservableProperty] public partial GateCommandMode GateCommandMode { get; set; }
    [ObservableProperty] public partial string GateTcpHost { get; set; }
    [ObservableProperty] public partial int GateTcpPort { get; set; }
    [ObservableProperty] public partial int GateConnectTimeoutMs { get; set; }
    [ObservableProperty] public partial int GateAckTimeoutMs { get; set; }
    [ObservableProperty] public partial string GateOpenCommand { get; set; }
    [ObservableProperty] public partial string GateCloseCommand { get; set; }
    [ObservableProperty] public partial int GateOpenDelaySeconds { get; set; }
    [ObservableProperty] public partial int GateAutoCloseSeconds { get; set; }
    
    // Plate trigger
    [ObservableProperty] public partial bool PlateEnabled { get; set; }
    [ObservableProperty] public partial string PlateSnapshotUrl { get; set; }
    [ObservableProperty] public partial int PlateTimeoutMs { get; set; }
    [ObservableProperty] public partial PlateFailSafe PlateFailSafe { get; set; }
}
