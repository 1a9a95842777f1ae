/*
 * Names the kinds of weighbridge activity and declares a log contract for activity events.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;

public enum ActivityKind
{
    Tap,
    WeighIn,
    WeighOut,
    PlateBypass,
    TareApproval,
    AllocationApproval,
    OverrideRefused
}

public interface IActivityLog
{
    void Record(ActivityEvent entry);
    /// <summary>
    /// Reads take whole days rather than times as their range bounds.
    /// </summary>
    IReadOnlyList<ActivityEvent> Read(DateOnly from, DateOnly to);
}
