/*
 * Turns one activity-log record received from the server into a read-only row for an activity
 * table. From builds an ActivityEvent out of the DTO, filling missing text fields with empty
 * strings. It also records the raw kind string when that string is not a recognised ActivityKind.
 * Every display property then formats from that single event and never changes after construction.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Activity;

/// <summary>Table-bound projection of one <see cref="ActivityEvent"/>.</summary>
public sealed class ActivityRowViewModel(ActivityEvent source)
{
    private readonly ActivityEvent _event = source;

    /// <summary>Set when the source value was not a known <see cref="ActivityKind"/> and is shown verbatim.</summary>
    public string? UnknownKindName { get; init; }

    public static ActivityRowViewModel From(ActivityLogDto dto)
    {
        var source = new ActivityEvent
        {
            At = new DateTimeOffset(DateTime.SpecifyKind(dto.OccurredAt, DateTimeKind.Utc)).ToLocalTime(),
            Kind = ActivityKindNames.FromWire(dto.EventKind) ?? ActivityKind.OverrideRefused,
            BridgeId = dto.BridgeId,
            BridgeName = dto.BridgeName ?? string.Empty,
            Operator = dto.OperatorName ?? string.Empty,
            Supervisor = dto.SupervisorName,
            EntryPassCode = dto.EntryPassCode ?? string.Empty,
            Plate = dto.TruckPlateNumber ?? string.Empty,
            WeighingNumber = dto.WeighingNumber ?? string.Empty,
            WarehouseCode = dto.WarehouseCode ?? string.Empty,
            WeightKg = dto.WeightKg,
            Detail = dto.Detail ?? string.Empty,
            Note = dto.Note,
        };
        // Kind alone cannot tell a real OverrideRefused from the fallback above, so the wire value
        // is resolved again to decide whether to keep the raw name.
        var isKnown = ActivityKindNames.FromWire(dto.EventKind) is not null;
        return new ActivityRowViewModel(source) { UnknownKindName = isKnown ? null : dto.EventKind };
    }

    public string At => _event.At.ToString("dd/MM/yyyy HH:mm:ss");

    /// <summary>
    /// A blank bridge name falls back to the numeric id, so bridge 3 with no name shows as "#3".
    /// </summary>
    public string Line => string.IsNullOrWhiteSpace(_event.BridgeName)
        ? $"#{_event.BridgeId}"
        : _event.BridgeName;

    /// <summary>
    /// UnknownKindName wins over the mapping, so an unrecognised wire value such as an empty string
    /// is shown verbatim rather than as "Blocked".
    /// </summary>
    public string Event => UnknownKindName ?? _event.Kind switch
    {
        ActivityKind.Tap => "Tap",
        ActivityKind.WeighIn => "WB IN",
        ActivityKind.WeighOut => "WB OUT",
        ActivityKind.PlateBypass => "Bypass by supervisor",
        ActivityKind.TareApproval => "Tare approved",
        ActivityKind.AllocationApproval => "Allocation approved",
        ActivityKind.OverrideRefused => "Blocked",
        var other => other.ToString(),
    };

    public string EntryPassCode => _event.EntryPassCode;

    public string Plate => _event.Plate;

    public string WeighingNumber => _event.WeighingNumber;

    public string Operator => _event.Operator;

    public string Supervisor => _event.Supervisor ?? string.Empty;

    public string Detail => _event.Detail;

    /// <summary>
    /// N0 rounds to whole kilograms and uses the current culture's group separator, so 12345.6
    /// shows as "12,346 kg" under en-US, and a null weight gives an empty cell.
    /// </summary>
    public string Weight => _event.WeightKg is { } weight ? $"{weight:N0} kg" : string.Empty;

    public bool NeedsAttention => ActivityKindNames.IsOverride(_event.Kind);

    public string Note => _event.Note ?? string.Empty;

    /// <summary>
    /// Only OverrideRefused rows, including unrecognised kinds that fell back to it, get the red
    /// colour; every other kind shares the amber one.
    /// </summary>
    public string RowColor => _event.Kind == ActivityKind.OverrideRefused ? "#C0392B" : "#B7791F";
}
