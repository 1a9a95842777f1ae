/*
 * Holds the bindable editor state for plate-recognition tuning, gate and device test feedback, and
 * alignment-sensor connection settings. Every property here carries the MVVM toolkit's
 * ObservableProperty attribute, so setting it raises PropertyChanged, and the
 * NotifyPropertyChangedFor attributes also raise change events for the named derived properties.
 * That way one edit refreshes every bound view that depends on it. Strings start empty,
 * AlignmentMode starts as None and AlignmentFailSafe starts as NoSignalIsWrong.
 */
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Framework;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Plate.Rtsp;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Plate.Snapshot;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Stability.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Stability.Device;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Workflow.Session.State;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

public sealed partial class BridgeEditorViewModel : ObservableObject
{
    [ObservableProperty]
    public partial SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.OperationMode PlateAppliesTo { get; set; }

    [ObservableProperty] public partial int PlateMinConfidencePct { get; set; }

    [ObservableProperty] public partial int PlateMaxRetry { get; set; }

    /// <summary>
    /// Nullable, so any binding that renders this test image must handle the case where no bytes
    /// are held.
    /// </summary>
    [ObservableProperty] public partial byte[]? PlateTestImage { get; set; }

    [ObservableProperty] public partial string PlateTestStatus { get; set; } = "";

    /// <summary>
    /// Setting the status text also raises HasGateTestStatus, so a view bound only to that flag
    /// still refreshes when the text changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGateTestStatus))]
    public partial string GateTestStatus { get; set; } = "";

    /// <summary>
    /// Raises GateTestStatusColor, which lets the status colour follow the pass or fail state
    /// separately from the text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GateTestStatusColor))]
    public partial bool GateTestFailed { get; set; }

    [ObservableProperty] public partial bool IsGateTesting { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScannerCheck))]
    public partial string ScannerCheckStatus { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScannerCheckColor))]
    public partial SELVODOR.LMS.WeighbridgeDesktop.Common.Config.DeviceHealth ScannerCheckHealth { get; set; }

    /// <summary>
    /// ShowSensorCheckInScaleCard and ShowSensorCheckInSensorCard are raised both here and by
    /// AlignmentMode, so a change to either input keeps the cards current.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSensorCheck), nameof(ShowSensorCheckInScaleCard),
        nameof(ShowSensorCheckInSensorCard))]
    public partial string SensorCheckStatus { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SensorCheckColor))]
    public partial SELVODOR.LMS.WeighbridgeDesktop.Common.Config.DeviceHealth SensorCheckHealth { get; set; }

    [ObservableProperty] public partial bool IsCheckingDevices { get; set; }

    #region Alignment / Sensor

    /// <summary>
    /// This mode has the widest fan-out, with seven derived names. Any new property computed from
    /// AlignmentMode must be added to this list, or bound views will keep showing a stale value
    /// after the mode changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAlignmentSensor), nameof(ScaleIncludesAlignmentSensor),
        nameof(IsAlignmentSensorSectionVisible), nameof(IsScaleTokenSectionVisible),
        nameof(AlignmentModeHint), nameof(ShowSensorCheckInScaleCard),
        nameof(ShowSensorCheckInSensorCard))]
    public partial SELVODOR.LMS.WeighbridgeDesktop.Common.Config.AlignmentSensorMode AlignmentMode { get; set; } =
        SELVODOR.LMS.WeighbridgeDesktop.Common.Config.AlignmentSensorMode.None;

    [ObservableProperty]
    public partial SELVODOR.LMS.WeighbridgeDesktop.Common.Config.AlignmentFailSafe AlignmentFailSafe { get; set; } =
        SELVODOR.LMS.WeighbridgeDesktop.Common.Config.AlignmentFailSafe.NoSignalIsWrong;

    /// <summary>
    /// The base URL and the check path below both raise StabilityEndpointPreview and
    /// StabilityCallbackHelp, so the preview updates as either part is typed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StabilityEndpointPreview), nameof(StabilityCallbackHelp))]
    public partial string AlignmentRestApiBaseUrl { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StabilityEndpointPreview), nameof(StabilityCallbackHelp))]
    public partial string AlignmentRestApiCheckPath { get; set; } = "";

    [ObservableProperty] public partial int AlignmentRestApiTimeoutMs { get; set; }

    [ObservableProperty] public partial string AlignmentRestApiUsername { get; set; } = "";

    [ObservableProperty] public partial string AlignmentRestApiPassword { get; set; } = "";

    /// <summary>
    /// Besides the two stability previews, the device id also raises ResolvedSensorId and
    /// SensorIdHint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview),
        nameof(ResolvedSensorId), nameof(SensorIdHint))]
    public partial string AlignmentDeviceId { get; set; } = "";

    /// <summary>
    /// The WBMS base URL and start path raise the same pair of previews as the REST fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview))]
    public partial string AlignmentWbmsBaseUrl { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StabilityCallbackHelp), nameof(StabilityEndpointPreview))]
    public partial string AlignmentWbmsStartPath { get; set; } = "";

    #endregion
}
