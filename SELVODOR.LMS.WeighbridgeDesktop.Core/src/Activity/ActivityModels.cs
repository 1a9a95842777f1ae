namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;

/// <summary>
/// What happened on a weighbridge screen. <b>This is the single source of
/// the values shipped to the server</b> — <see cref="ActivityKindNames"/> maps
/// them to wire names (`WEIGH_IN`, `ALLOCATION_APPROVAL`, …).
/// </summary>
public enum ActivityKind
{
    // Routine screen activity — not part of the audit record.
    Tap,
    WeighIn,
    WeighOut,
    // The OVERRIDE family — the audit record.
    PlateBypass,
    TareApproval,
    AllocationApproval,
    OverrideRefused
}

/// <summary>
/// One observed activity. Optional context fields fill in whatever the
/// screen knows at that moment.
/// </summary>
public sealed record ActivityEvent
{
    /// <summary>
    /// Set when the record is constructed, with the machine's local offset, unless the screen
    /// supplies a time.
    /// </summary>
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// Left unset, this is Tap, the enum's zero value, so the event counts as routine and is not
    /// recorded.
    /// </summary>
    public ActivityKind Kind { get; init; }
    public int BridgeId { get; init; }
    public string BridgeName { get; init; } = string.Empty;
    public string Operator { get; init; } = string.Empty;
    /// <summary>
    /// The name of the supervisor whose PIN was entered.
    /// </summary>
    public string Supervisor { get; init; } = string.Empty;
    /// <summary>The server's user id of the supervisor.</summary>
    public string? SupervisorUserId { get; init; }
    public string WarehouseCode { get; init; } = string.Empty;
    public string EntryPassCode { get; init; } = string.Empty;
    public string Plate { get; init; } = string.Empty;
    public string WeighingNumber { get; init; } = string.Empty;
    /// <summary>
    /// Null when the screen has no weight for this activity.
    /// </summary>
    public decimal? WeightKg { get; init; }
    /// <summary>A short operator-facing detail ("why bypassed", "from 12,400
    /// to 9,850", "G-W correction").</summary>
    public string Detail { get; init; } = string.Empty;
    /// <summary>An exact archival reason, when the screen has one.
    /// <see cref="Detail"/> stays short enough for lists.</summary>
    public string? Note { get; init; }
}

/// <summary>
/// Wire names — the contract. The server-facing names live here and only
/// here.
/// </summary>
public static class ActivityKindNames
{
    /// <summary>
    /// Kinds without an explicit arm fall back to the upper-cased enum name with no underscores, so
    /// a kind named PlateScan would be sent as PLATESCAN, and FromWire returns null for that. Add
    /// new kinds to both methods together.
    /// </summary>
    public static string ToWire(ActivityKind kind) => kind switch
    {
        ActivityKind.Tap => "TAP",
        ActivityKind.WeighIn => "WEIGH_IN",
        ActivityKind.WeighOut => "WEIGH_OUT",
        ActivityKind.PlateBypass => "PLATE_BYPASS",
        ActivityKind.TareApproval => "TARE_APPROVAL",
        ActivityKind.AllocationApproval => "ALLOCATION_APPROVAL",
        ActivityKind.OverrideRefused => "OVERRIDE_REFUSED",
        _ => kind.ToString().ToUpperInvariant()
    };

    /// <summary>
    /// ActivityRecordPolicy.ShouldRecord and OverrideWireNames list the same four kinds, so a new
    /// override kind has to be added to all three.
    /// </summary>
    public static bool IsOverride(ActivityKind kind) => kind is
        ActivityKind.PlateBypass or ActivityKind.TareApproval
        or ActivityKind.AllocationApproval or ActivityKind.OverrideRefused;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " weigh_in " reads as WeighIn. Null, empty
    /// or unknown names give null instead of throwing.
    /// </summary>
    public static ActivityKind? FromWire(string? name)
    {
        switch ((name ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "TAP":                 return ActivityKind.Tap;
            case "WEIGH_IN":            return ActivityKind.WeighIn;
            case "WEIGH_OUT":           return ActivityKind.WeighOut;
            case "PLATE_BYPASS":        return ActivityKind.PlateBypass;
            case "TARE_APPROVAL":       return ActivityKind.TareApproval;
            case "ALLOCATION_APPROVAL": return ActivityKind.AllocationApproval;
            case "OVERRIDE_REFUSED":    return ActivityKind.OverrideRefused;
            default:                    return null;
        }
    }

    /// <summary>The closed override set, as wire names.</summary>
    public static IReadOnlyList<string> OverrideWireNames { get; } =
        [
            ToWire(ActivityKind.PlateBypass),
            ToWire(ActivityKind.TareApproval),
            ToWire(ActivityKind.AllocationApproval),
            ToWire(ActivityKind.OverrideRefused)
        ];
}

/// <summary>
/// The one rule for what is worth an audit record: anything that bypassed,
/// approved around, or refused a barrier. Routine taps and weigh-ins/outs
/// are not recorded.
/// </summary>
public static class ActivityRecordPolicy
{
    /// <summary>
    /// Kept equal to ActivityKindNames.IsOverride.
    /// </summary>
    public static bool ShouldRecord(ActivityKind kind) => kind is
        ActivityKind.PlateBypass or ActivityKind.TareApproval
        or ActivityKind.AllocationApproval or ActivityKind.OverrideRefused;
}

public interface IActivityLog
{
    void Record(ActivityEvent entry);
    /// <summary>
    /// Returns events recorded between the two dates.
    /// </summary>
    IReadOnlyList<ActivityEvent> Read(DateOnly from, DateOnly to);
}
