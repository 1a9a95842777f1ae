using System;
using System.Collections.Generic;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

/// <summary>
/// One historical tare as fetched from the API. Carried alongside the tolerance
/// result so the approval dialog can show the ladder of what was accepted before.
/// Plain data.
/// </summary>
public sealed record TareHistoryEntry(decimal TareKg, string? WeighingNumber, DateTime? WeighedAt);

/// <summary>
/// Result of comparing a newly captured tare against the vehicle's prior tare:
/// a first tare records; a match within tolerance auto-records; a change
/// beyond tolerance must be finalised on the supervisor PIN gate - the operator
/// never makes that decision, they are shown the weight ladder and asked for the PIN.
/// </summary>
public sealed record TareToleranceCheck(
    TareToleranceOutcome Outcome,
    decimal CurrentTareKg,
    decimal? PreviousTareKg,
    decimal ToleranceKg)
{
    /// <summary>Recent tares of the vehicle, shown as the weight ladder on the approval dialog.</summary>
    public IReadOnlyList<TareHistoryEntry> RecentTares { get; init; } = Array.Empty<TareHistoryEntry>();

    /// <summary>Signed change from the previous tare (positive = heavier). Null when there is no previous tare.</summary>
    public decimal? DifferenceKg => PreviousTareKg is { } prev ? CurrentTareKg - prev : null;

    /// <summary>True only when the operator must supply supervisor approval before the tare is booked.</summary>
    public bool RequiresApproval => Outcome is TareToleranceOutcome.OutOfTolerance or TareToleranceOutcome.CheckUnavailable;

    /// <summary>
    /// The weight check couldn't be completed (controller unreachable, or the
    /// vehicle's tare history unavailable). Never auto-confirm.
    /// The operator must either retry or get supervisor approval.
    /// </summary>
    public static TareToleranceCheck Unavailable(decimal currentTareKg, decimal toleranceKg) => new(
        TareToleranceOutcome.CheckUnavailable,
        currentTareKg,
        null,
        toleranceKg);
}

/// <summary>
/// The code decides on OutOfTolerance and CheckUnavailable by name. Reordering or renumbering these
/// values does not change the behaviour of the shown code.
/// </summary>
public enum TareToleranceOutcome
{
    /// <summary>First tare for this vehicle (no prior in history) - record</summary>
    NoHistory,

    /// <summary>New tare is within tolerance of the last one - record</summary>
    WithinTolerance,

    /// <summary>New tare differs beyond tolerance - supervisor PIN required</summary>
    OutOfTolerance,

    /// <summary>
    /// The weight check could not be completed. Never auto-confirm: the
    /// operator must retry or get supervisor approval.
    /// </summary>
    CheckUnavailable,
}

/// <summary>
/// Decides whether a captured tare matches the vehicle's previous tare within a
/// weight tolerance. No persistence here - the caller supplies the previous tare.
/// Pure logic for unit testing.
/// </summary>
public static class TareToleranceRule
{
    /// <summary>
    /// Nothing in this rule reads this value. Evaluate uses only the tolerance that is passed in.
    /// </summary>
    public static readonly decimal FallbackToleranceKg = 100m;

    /// <summary>
    /// First tare records, within-tolerance auto-records,
    /// anything else routes to the supervisor PIN gate.
    /// </summary>
    public static TareToleranceCheck Evaluate(decimal currentTareKg, decimal? previousTareKg, decimal toleranceKg)
    {
        // A missing or non-positive previous tare, or a non-positive current tare, is treated as a
        // first tare and records without approval. The check keeps the raw previous value, which
        // may be zero or negative.
        if (previousTareKg is null or <= 0 || currentTareKg <= 0)
            return new TareToleranceCheck(TareToleranceOutcome.NoHistory, currentTareKg, previousTareKg, toleranceKg);

        // A zero or negative tolerance means only an exact match auto-records. The result still
        // reports the tolerance that was passed in, not the clamped one.
        var tol = toleranceKg > 0 ? toleranceKg : 0m;
        // The limit is inclusive. With a previous tare of 14,000 kg and a tolerance of 100 kg,
        // 14,100 kg records, while 14,101 kg and 13,899 kg need approval.
        var outcome = Math.Abs(currentTareKg - previousTareKg.Value) <= tol
            ? TareToleranceOutcome.WithinTolerance
            : TareToleranceOutcome.OutOfTolerance;
        return new TareToleranceCheck(outcome, currentTareKg, previousTareKg.Value, toleranceKg);
    }
}
