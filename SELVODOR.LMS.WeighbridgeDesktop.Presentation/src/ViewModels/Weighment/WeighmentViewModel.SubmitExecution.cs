/*
 * Runs one weighbridge submission for the view model: a chain of guard checks runs first, and any
 * one of them can stop the submit with both result flags false. Once the checks pass, an
 * interlocked flag and IsSubmitting mark the submit as busy. The code then takes one of two paths.
 * If _wbInSubmitted is false, it opens the weighing through the allocation-limit helper. Otherwise
 * it completes the second weigh on ActiveTransactionId through _api. Each path records activity,
 * prints a slip, drives the barrier gate and sets status, and the finally block always releases
 * the busy state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Refit;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using Microsoft.Extensions.Options;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

public sealed partial class WeighmentViewModel : ObservableObject
{
    /// <summary>
    /// Submits the weighing for the current mode: WB IN opens the transaction, WB OUT
    /// completes its second weigh on the same transaction. Returns two flags:
    /// OutLegSaved is set once the OUT leg has been saved; the second flag is set
    /// when that OUT leg was held as Temporary. A WB IN, a blocked guard or a failure
    /// returns both as false.
    /// </summary>
    private async Task<(bool OutLegSaved, bool HeldAsTemporary)> ExecuteSubmitAsync(decimal capturedWeight, SlipWeights weights)
    {
        // Packaging tolerance is checked first.
        if (!EnsureWithinPackagingTolerance())
            return default;

        // An ordinary entry must carry a Storage when this line offers storages.
        if (!_wbInSubmitted && !_isTruckLoose
            && SelectedStorage is null
            && StorageOptions.Count > 0)
        {
            _notification.ShowError(
                "Pick a Storage before submitting. This entry pass does not carry one, " +
                "and the realization is recorded against the storage — without it the " +
                "plan is never updated.");
            // Returning default gives (false, false), so the caller treats this as nothing saved.
            return default;
        }

        // The guards below run in a fixed order, and each stops at the first failure; the awaited
        // ones may wait on the operator.
        if (!await EnsurePlateGateAsync())
            return default;

        if (!await EnsureTareWithinToleranceAsync())
            return default;

        // WB OUT: the allocation band is checked against the captured weight unless
        // the out-leg has already been released.
        if (_wbInSubmitted && !_releasingAllowOut
            && !await EnsureAllocationGateAsync(capturedWeight))
            return default;

        // The weigh-out confirmation is the last check before the in-flight flag is claimed, so a
        // declined confirmation never marks the view as submitting.
        if (_wbInSubmitted && !await ConfirmWeighOutAsync(capturedWeight))
            return default;

        // A second click mid-flight must do nothing.
        if (Interlocked.CompareExchange(ref _submitInFlight, 1, 0) != 0)
            return default;
        IsSubmitting = true;
        // Both flags start false, so a WB IN, or a WB OUT that throws before the save, returns
        // (false, false).
        var outLegSaved = false;
        var willHold = false;
        try
        {
            if (!_wbInSubmitted)
            {
                // For any mode other than EmptyWeight the full-weight timestamp is used, falling
                // back to the current UTC time. For example, FullWeight with FullWeightAt null
                // sends UtcNow.
                var capturedAt = WeighingMode != WeighingMode.EmptyWeight
                    ? FullWeightAt ?? DateTime.UtcNow
                    : EmptyWeightAt ?? DateTime.UtcNow;

                // The pending first-weigh code is adopted only after the API call succeeds.
                var pendingCode = _pendingEntryPassCode;

                var weighInResult = await SubmitWeighInAnsweringAllocationLimitAsync(() =>
                {
                    // The request is passed as a factory, so it is built whenever the helper
                    // invokes it and reads the view model's values at that moment. WeighingId
                    // falls back to Guid.Empty when no transaction is active, and a pending code
                    // takes precedence over EntryPassCode.
                    return new WeighInSubmitRequest
                    {
                        WeighingId = ActiveTransactionId ?? Guid.Empty,
                        EntryPassCode = pendingCode ?? EntryPassCode,
                        WeighbridgeLineId = WeighbridgeLineId,
                        Weight = capturedWeight,
                        WeightCapturedAt = capturedAt,
                        SelectedRefDocs = RefDocItems
                            .Where(r => r.IsSelected || r.TakeQty > 0)
                            .Select(r => new RefDocItemDto { RefDocNo = r.RefDocNo, RemainingQty = r.RemainingQty, TakeQty = r.TakeQty, TotalBags = r.TotalBags })
                            .ToList(),
                        Palka = string.IsNullOrWhiteSpace(Palka) ? null : Palka.Trim(),
                        IsProRate = IsProRate,
                        IsTemporary = IsTemporary,
                        StorageCode = _isTruckLoose ? null : SelectedStorage?.Code,
                        StorageName = _isTruckLoose ? null : SelectedStorage?.Name,
                        LocationCode = _isTruckLoose ? null : SelectedLocation?.Code,
                        LocationName = _isTruckLoose ? null : SelectedLocation?.Name,
                        PackagingName = string.IsNullOrWhiteSpace(Packaging) ? null : Packaging,
                        PackagingAmount = Amount > 0 ? Amount : null,
                    };
                });

                // Only a weigh-in that used a pending first-weigh code adopts the returned
                // weighing and stamps its details; otherwise the current transaction state is kept
                // as is.
                if (pendingCode is not null)
                {
                    AdoptOpenedWeighing(weighInResult);
                    // The stamping call is not awaited, so it proceeds alongside the rest of this
                    // method.
                    StampWeighingDetailsAsync(pendingCode);
                }

                // The server's number is preferred; if it comes back null or empty, the number
                // already on the form is used. It is captured here because ClearForm runs before
                // the success message.
                var weighingNumber = string.IsNullOrEmpty(weighInResult.WeighingNumber)
                    ? WeighingNumber
                    : weighInResult.WeighingNumber;

                RecordActivity(ActivityKind.WeighIn,
                    $"WB IN recorded as {weighingNumber}.{PlateSourceNote()}", weightKg: capturedWeight);

                // Printing is not awaited. It receives ActiveTransactionId after any adoption
                // above, so the slip refers to the opened weighing.
                PrintSlipAsync(weights, PrintStage.WbIn, ActiveTransactionId);
                // Gate AFTER commit — a failed weigh never opens the barrier.
                if (!await _gate.OpenWithAutoCloseAsync())
                {
                    // The commit stands; only the barrier needs the nudge.
                    IsStatusError = true;
                    _notification.ShowError(
                        "WB IN saved, but the barrier gate did not confirm it opened — open it manually.");
                }

                // The form is cleared after printing and the gate have been started.
                ClearForm();

                // This uses the local weighingNumber, because ClearForm has already reset the
                // form's fields.
                _notification.ShowSuccess(
                    $"WB IN recorded successfully.\n\n" +
                    $"Weighing No. : {weighingNumber}\n\n" +
                    "Truck may proceed to loading / unloading.");
            }
            else
            {
                // For any mode other than FullWeight the empty-weight timestamp is taken, falling
                // back to UtcNow when it is unset.
                var stampTime = (WeighingMode != WeighingMode.FullWeight
                    ? EmptyWeightAt
                    : FullWeightAt) ?? DateTime.UtcNow;

                // ActiveTransactionId!.Value throws if no transaction is active. The catch below
                // then shows the error, and outLegSaved stays false.
                var secondReq = new SecondWeighRequest
                {
                    TransactionId = ActiveTransactionId!.Value,
                    Weight = capturedWeight,
                    WeightCapturedAt = stampTime,
                    SelectedRefDocs = RefDocItems
                        .Where(r => r.IsSelected || r.TakeQty > 0)
                        .Select(r => new RefDocItemDto { RefDocNo = r.RefDocNo, RemainingQty = r.RemainingQty, TakeQty = r.TakeQty, TotalBags = r.TotalBags })
                        .ToList(),
                    IsProRate = IsProRate,
                    IsTemporary = IsTemporary,
                    IsSampling = IsSampling10Bags,
                    SealNumber = HasSealNumber ? SealNumber : null,
                    SjExternal = string.IsNullOrWhiteSpace(SjExternal) ? null : SjExternal.Trim(),
                    SamplingBags = IsSampling10Bags ? CollectBoxValues(SamplingBags) : null,
                    SealNumbers = HasSealNumber ? CollectBoxValues(SealNumbers) : null,
                    Remarks = BuildRemarksWithBypassAudit(),
                    WeighbridgeLineId = WeighbridgeLineId,
                    StorageCode = SelectedStorage?.Code,
                    StorageName = SelectedStorage?.Name,
                    LocationCode = SelectedLocation?.Code,
                    LocationName = SelectedLocation?.Name,
                    Palka = string.IsNullOrWhiteSpace(Palka) ? null : Palka.Trim(),
                    PackagingName = string.IsNullOrWhiteSpace(Packaging) ? null : Packaging,
                    PackagingAmount = Amount > 0 ? Amount : null
                };
                // If this call throws, nothing after it runs and both flags are returned false.
                var secondWeighResult = await _api.CompleteSecondWeighAsync(secondReq);

                _loyaltyQrEligible = secondWeighResult.LoyaltyQrEligible;
                // The flag is set right after the save, so an exception in a later step still
                // reports the OUT leg as saved.
                outLegSaved = true;

                // The leg is held only when Temporary is ticked and neither a release nor an
                // adjust-finish is in progress. For example, IsTemporary with _releasingAllowOut
                // set gives false, and the weighing completes.
                willHold = IsTemporary && !_releasingAllowOut && !_finishingAdjust;

                RecordActivity(ActivityKind.WeighOut,
                    (willHold
                        ? $"WB OUT recorded as {WeighingNumber}, held as Temporary."
                        : $"WB OUT recorded as {WeighingNumber}.") + PlateSourceNote(),
                    weightKg: capturedWeight);

                // This branch is checked before the hold branch. A result awaiting a second
                // weighing therefore opens the gate and prints no slip, even when willHold is
                // true, and willHold is still returned as computed.
                if (secondWeighResult?.AwaitingSecondWeighing == true)
                {
                    StatusMessage = $"Released to load — {WeighingNumber} returns for its loaded weighing";
                    IsStatusError = false;
                    if (!await _gate.OpenWithAutoCloseAsync())
                    {
                        // On a gate failure the status is rewritten and flagged as an error, but
                        // the saved leg is not undone.
                        StatusMessage = $"Released to load — {WeighingNumber}, gate did not open, open it manually";
                        IsStatusError = true;
                        _notification.ShowError(
                            "Truck released to load, but the barrier gate did not confirm it opened.");
                    }
                }
                else if (willHold)
                {
                    // Temporary hold: the lorry stays parked, so the gate stays shut.
                    StatusMessage = $"On hold (Temporary) — {WeighingNumber}";
                    // Neither the gate nor the printer is touched, and no OUT slip is printed for
                    // a held leg.
                    IsStatusError = false;
                }
                else
                {
                    StatusMessage = $"Completed ✓  {WeighingNumber}";
                    IsStatusError = false;
                    // A gate failure only changes the status and shows an error; it does not stop
                    // the slip from printing below.
                    if (!await _gate.OpenWithAutoCloseAsync())
                    {
                        StatusMessage = $"Completed ✓  {WeighingNumber} — gate did not open, open it manually";
                        IsStatusError = true;
                        _notification.ShowError(
                            "Weighing saved, but the barrier gate did not confirm it opened.");
                    }

                    // Printing is not awaited and runs only for a completed leg.
                    PrintSlipAsync(weights, PrintStage.WbOut, ActiveTransactionId);
                }
            }
        }
        catch (Exception ex)
        {
            // Every exception ends here as its message. The returned flags keep whatever values
            // they had reached, so an error after the save still returns OutLegSaved true.
            _notification.ShowError(ex.Message);
        }
        finally
        {
            IsSubmitting = false;
            // Release the double-click guard on every path (success, failure, or bail).
            Interlocked.Exchange(ref _submitInFlight, 0);
        }
        // A WB IN always returns (false, false). A WB OUT returns true for the save together with
        // the computed hold flag.
        return (outLegSaved, willHold);
    }

}
