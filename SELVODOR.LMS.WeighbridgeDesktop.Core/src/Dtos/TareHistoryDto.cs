/*
 * Carries the tare history returned for one plate, with its latest tare held apart from the recent
 * entries, plus the id returned when a tare log is created.
 */
using System;
using System.Collections.Generic;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>Response från GET /tare/history?plateNumber=X.</summary>
public sealed class TareHistoryDto
{
    public string         PlateNumber           { get; init; } = string.Empty;
    /// <summary>
    /// Null when the response holds no previous tare for the plate.
    /// </summary>
    public decimal?       PreviousTareKg        { get; init; }
    public string?        PreviousWeighingNumber { get; init; }
    public DateTime?      PreviousWeighedAt     { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when the response omits it.
    /// </summary>
    public IReadOnlyList<TareHistoryEntryDto> RecentTares { get; init; } = Array.Empty<TareHistoryEntryDto>();
    public decimal        ToleranceKg           { get; init; }
}

public sealed class TareHistoryEntryDto
{
    public decimal   TareKg               { get; init; }
    public string?   WeighingNumber       { get; init; }
    public DateTime? WeighedAt            { get; init; }
}

/// <summary>Response från POST /tare/logs.</summary>
public sealed class TareLogCreatedDto
{
    public Guid TareLogId { get; init; }
}
