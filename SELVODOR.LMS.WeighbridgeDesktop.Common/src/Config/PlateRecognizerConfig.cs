/*
 * Configures plate recognition from a camera snapshot: off by default, applied to inbound by
 * default, and blocking on mismatch unless set to warn only.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum PlateFailSafe
{
    BlockWhenNotMatched,
    WarnOnly
}

public sealed class PlateRecognizerConfig
{
    public bool Enabled { get; set; }
    public string SnapshotUrl { get; set; } = string.Empty;
    public int TimeoutMs { get; set; } = 4000;
    public OperationMode AppliesTo { get; set; } = OperationMode.Inbound;
    public PlateFailSafe FailSafe { get; set; } = PlateFailSafe.BlockWhenNotMatched;
    /// <summary>
    /// Read as a percent; nothing here clamps it.
    /// </summary>
    public int MinConfidencePct { get; set; } = 85;
    public int MaxRetry { get; set; } = 2;
}
