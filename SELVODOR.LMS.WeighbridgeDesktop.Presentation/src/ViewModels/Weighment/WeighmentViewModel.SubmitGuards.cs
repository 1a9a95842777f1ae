using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;
using WeighStageKind = SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.WeighStage;
using OperationModeKind = SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.OperationMode;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

/// <summary>
/// Weighing page for WB IN, WB OUT, Tare Only, Gross Only and NCD.
/// </summary>
public sealed partial class WeighmentViewModel : ObservableObject
{

    #region Console

    [RelayCommand]
    private async Task SubmitAsync()
    {
        // Either a live transaction or a pending entry pass code is enough.
        if (!ActiveTransactionId.HasValue && _pendingEntryPassCode == null)
        {
            _notification.ShowError("No entry pass loaded. Please scan or enter an entry pass first.");
            return;
        }

        // A closed reference document cannot take another weighing.
        if (_referenceClosed)
        {
            _notification.ShowError(ClosedReferenceMessage(OperationMode.GetValueOrDefault()));
            return;
        }

        // Set when the pass loads, and blocks the submit even if the operator went on from the
        // load.
        if (IsSecondWeighIn)
        {
            _notification.ShowError(
                "This entry pass has already been weighed in. Let the truck through and weigh it out where its second weighing belongs.");
            return;
        }

        // Tare Only records the empty weight; every other mode records the full weight. Zero means
        // nothing was captured.
        var capturedWeight = WeighingMode == WeighingMode.EmptyWeight ? EmptyWeightKg : FullWeightKg;

        if (capturedWeight == 0)
        {
            _notification.ShowError("Please capture a weight before submitting");
            return;
        }

        var weights = new SlipWeights(
            EmptyWeightKg, EmptyWeightAt, FullWeightKg, FullWeightAt);

        // Hold the form across the await so nothing clears the captured values
        // while the submit is running.
        _formHeldBySubmit = true;
        // Declared outside the try so both values are still readable after the finally releases
        // the hold.
        bool submitted, wbOutWasTemporary;
        try
        {
            (submitted, wbOutWasTemporary) = await ExecuteSubmitAsync(capturedWeight, weights);
        }
        finally
        {
            // Runs even when the submit throws. The exception still propagates and skips the
            // success path.
            _formHeldBySubmit = false;
        }

        if (submitted)
        {
            await StopStabilitySensorAsync();
            var weighingNumber = WeighingNumber; // capture before form clear
            ClearForm();
            _notification.ShowSuccess(
                wbOutWasTemporary
                    ? $"Weighing recorded as TEMPORARY (on hold).\n\n" +
                      $"Weighing No. : {weighingNumber}\n\n" +
                      $"No Delivery Note printed and the gate stays closed.\n" +
                      $"Ask the truck to back off the weighbridge and wait for instructions from " +
                      $"Inventory Control / Control Room (Allow Out or Adjust)."
                    : "Weighing completed successfully." +
                      "\n\nWeighing No. : " + weighingNumber);
        }
    }

    #endregion

    private bool PlateGatePassed()
    {
        // With the plate check off, the weighing is never held by it.
        if (!IsPlateActive) return true;

        // Only the blocking fail-safe holds the weighing to the plate check.
        if (_plateConfig.FailSafe != PlateFailSafe.BlockWhenNotMatched) return true;

        // A supervisor's bypass.
        if (_plateBypassed) return true;

        // A valid verdict passes without comparing the plate strings.
        if (PlateIsValid) return true;

        // Otherwise compare the plates directly.
        return PlatesMatch(RecognizedPlate, TruckContainerNo);
    }

    private static bool PlatesMatch(string? first, string? second) => PlateMatch.AreEqual(first, second);

    /// <summary>
    /// Loads the storage options for the warehouse and product and preselects
    /// the planned or derived storage.
    /// </summary>
    private async Task LoadStorageOptionsAsync()
    {
        // Locations hang off a storage, so both lists empty together.
        if (string.IsNullOrWhiteSpace(_warehouseCode))
        {
            StorageOptions.Clear();
            LocationOptions.Clear();
            return;
        }

        IsLoadingOptions = true;
        try
        {
            var options = await _api.GetStorageOptionsAsync(_warehouseCode, _productCode);
            // Cleared only after the fetch succeeds, so a failed load keeps the previous list.
            StorageOptions.Clear();
            foreach (var option in options)
                StorageOptions.Add(option);

            // Null when there is no preselect code or it is not in the list.
            SelectedStorage = StorageOptions.FirstOrDefault(s =>
                string.Equals(s.Code, PreselectStorageCode, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _notification.ShowWarning("Could not load storage list: " + ex.Message);
        }
        finally
        {
            // Reset even when the load fails.
            IsLoadingOptions = false;
        }
    }

    /// <summary>
    /// An entry pass that was already weighed in gets no second WB IN. Returns
    /// true when the form has been cleared and the caller should stop.
    /// </summary>
    private async Task<bool> RefuseSecondWeighInAsync(EntryPassLoadDto dto)
    {
        // A loose truck at WB IN, or a pass with no weigh-in time, is not a second weigh-in. The
        // flag stays set for SubmitAsync to check.
        IsSecondWeighIn = WeighStage == WeighStageKind.WbIn
                          && dto.WeighInAt is not null
                          && !dto.IsTruckLoose;
        if (!IsSecondWeighIn)
        {
            return false;
        }

        // Local time, so it matches what the bridge shows.
        var weighedInAt = dto.WeighInAt!.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        StatusMessage = dto.EntryPassCode + " was already weighed in at " + weighedInAt + " — no second WB IN";
        IsStatusError = true;

        // Not a dead end: offer to open the gate and let the truck through.
        var open = await _notification.ShowConfirmAsync(
            "This entry pass was already weighed in at " + weighedInAt +
            ", so it cannot be weighed in again." +
            "\n\nOpen the gate and let the truck through?" +
            "\n\nIf the truck is here for its second weighing, close this and switch to WB OUT.",
            "Already weighed in",
            "Open gate",
            "Close");

        if (!open)
        {
            ClearForm();
            // Set again after ClearForm so this message is what stays on screen.
            StatusMessage = dto.EntryPassCode + " was already weighed in at " + weighedInAt + " — no second WB IN";
            IsStatusError = true;
            return true;
        }

        var opened = await _gate.OpenWithAutoCloseAsync();
        // The form is cleared whether or not the gate confirmed opening.
        ClearForm();
        if (opened)
        {
            StatusMessage = "Gate opened — " + dto.EntryPassCode + " was already weighed in at " + weighedInAt;
            IsStatusError = false;
        }
        else
        {
            StatusMessage = dto.EntryPassCode + " may pass, but the barrier gate did not confirm it opened";
            IsStatusError = true;
            _notification.ShowError("Truck may pass, but the barrier gate did not confirm it opened.");
        }

        // Once the question was asked, the caller always stops.
        return true;
    }

    /// <summary>
    /// The gate area a document stage belongs at, or null when the stage does not say.
    /// </summary>
    public static GateArea? GateFor(string stage) => stage switch
    {
        "WbOut" => GateArea.Out,
        "WbIn" => GateArea.In,
        _ => null,
    };

    /// <summary>
    /// Asks before taking a document at a lane its stage does not belong to.
    /// Returns true when the form has been cleared and the caller should stop.
    /// </summary>
    private async Task<bool> RefuseWrongGateAsync(EntryPassLoadDto dto)
    {
        var belongsAt = GateFor(dto.Stage);
        // An unknown stage or a matching lane needs no question.
        if (belongsAt is null || belongsAt == _gateArea)
        {
            return false;
        }

        // A loose truck is only held to its WB IN lane.
        if (dto.IsTruckLoose && belongsAt != GateArea.In)
        {
            return false;
        }

        // No such lane on this station: nowhere to send the truck.
        if (!_siteGateAreas.Contains(belongsAt.Value))
        {
            return false;
        }

        // GateFor only yields In or Out, and In was handled above for mismatches, so
        // anything else is WB OUT.
        var what = belongsAt == GateArea.In ? "WB IN" : "WB OUT";
        var way = belongsAt == GateArea.In
            ? "has not been weighed in yet"
            : "was already weighed in and is due its WB OUT";

        StatusMessage = $"{dto.EntryPassCode} is due {what} — {BridgeName} is a {_gateArea} lane";
        IsStatusError = true;

        var weighHere = await _notification.ShowConfirmAsync(
            $"This entry pass {way}, so its next weighing is {what}.\n\n" +
            $"{BridgeName} is a Gate {_gateArea} lane, so taking it here records {what} against " +
            "this lane — and its slip prints here too." +
            "\n\nWeigh it at this lane anyway?",
            $"Due {what}",
            $"{(what == "WB IN" ? "Weigh in here" : "Weigh out here")}",
            $"Send to the {(belongsAt == GateArea.In ? "in" : "out")} gate");

        // The confirm button is "Weigh in/out here", so true means the operator keeps the truck at
        // this lane and the caller continues.
        if (weighHere)
        {
            StatusMessage = $"{what} taken at {BridgeName} — a Gate {_gateArea} lane";
            IsStatusError = false;
            return false;
        }

        // Choosing the other gate clears the form and stops the load.
        ClearForm();
        StatusMessage = $"{dto.EntryPassCode} sent to the {belongsAt} gate for its {what}";
        IsStatusError = false;
        return true;
    }

    /// <summary>Full weight minus empty weight, once both are captured.</summary>
    public decimal? NettoKg =>
        EmptyWeightKg > 0 && FullWeightKg > 0 ? FullWeightKg - EmptyWeightKg : null;

    /// <summary>
    /// Refuses the weighing when the netto is over the packaging allowance for
    /// the amount entered.
    /// </summary>
    private bool EnsureWithinPackagingTolerance()
    {
        // No netto or no allowance: nothing to check.
        if (NettoKg is not { } netto || MaxAllowedWeightKg is not { } maxAllowed)
        {
            return true;
        }

        // A netto equal to the allowance passes. For example, netto 20,050 against a max of 20,000
        // is refused as 50 kg over.
        if (netto <= maxAllowed)
        {
            return true;
        }

        var packaging = SelectedPackaging!;
        _notification.ShowError(
            $"Netto {netto:N0} kg is over the packaging allowance.\n\n" +
            $"{Amount:N0} × {packaging.Name} ({packaging.Multiplier:N0} kg) = {ExpectedWeightKg:N0} kg\n" +
            $"Tolerance {packaging.Tolerance:0.##}% → max {maxAllowed:N0} kg\n" +
            $"Over by {netto - maxAllowed:N0} kg.\n\n" +
            "Correct the Amount or reweigh the truck.");
        return false;
    }

    /// <summary>
    /// Loads the UoM list and preselects the document's packaging
    /// (UomId, else Uom name).
    /// </summary>
    private async Task LoadPackagingOptionsAsync(
        Guid? refDocUomId, string? refDocUomName)
    {
        try
        {
            var uoms = await _api.GetUomOptionsAsync();
            // The lists are touched on the UI thread. The match runs after the fill because it
            // searches PackagingOptions.
            _uiThread.Post(() =>
            {
                PackagingOptions.Clear();
                foreach (var u in uoms)
                    PackagingOptions.Add(u);

                SelectedPackaging = MatchPackaging(refDocUomId, refDocUomName);
            });
        }
        catch (Exception ex)
        {
            // Only warns; the list and selection stay as they were.
            _notification.ShowWarning("Could not load packaging list: " + ex.Message);
        }
    }

    private UomOptionDto? MatchPackaging(Guid? uomId, string? uomName)
    {
        // Guid.Empty counts as no id. An id that is not in the list falls back to the name.
        if (uomId is { } id && id != Guid.Empty)
        {
            var byId = PackagingOptions.FirstOrDefault(u => u.Id == id);
            if (byId is not null) return byId;
        }

        if (!string.IsNullOrWhiteSpace(uomName))
        {
            // The name is trimmed and matched without case. With neither an id match nor a name,
            // the result is null.
            return PackagingOptions.FirstOrDefault(u =>
                string.Equals(u.Name, uomName.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    /// <summary>
    /// Loads the loading-point options for the given storage.
    /// </summary>
    private async Task LoadLocationOptionsAsync(string storageCode, string? preselectCode)
    {
        // Cleared before the guard, so a blank storage or a failed fetch leaves the picker empty.
        LocationOptions.Clear();
        SelectedLocation = null;

        if (string.IsNullOrWhiteSpace(_warehouseCode) || string.IsNullOrWhiteSpace(storageCode))
            return;

        try
        {
            var locations = await _api.GetLoadingPointOptionsAsync(_warehouseCode, storageCode);
            foreach (var location in locations)
                LocationOptions.Add(location);

            SelectedLocation = LocationOptions.FirstOrDefault(p =>
                string.Equals(p.Code, preselectCode, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _notification.ShowWarning("Could not load location list: " + ex.Message);
        }
    }

    /// <summary>
    /// The storage to preselect when the options load: the planner-chosen
    /// Storage_PlannedCode, else the code resolved from the reference documents.
    /// </summary>
    private string? PreselectStorageCode =>
        !string.IsNullOrWhiteSpace(Storage_PlannedCode) ? Storage_PlannedCode : _storageFromRefDocs;

    /// <summary>
    /// Records the storage from the selected reference documents and aligns the
    /// picker, when they all name one storage and the operator has not chosen another.
    /// </summary>
    private void ApplyStorageFromRefDocs()
    {
        if (_isTruckLoose)
        {
            return;
        }

        // The planner's pick (Storage_PlannedCode) is never overridden.
        if (!string.IsNullOrWhiteSpace(Storage_PlannedCode))
        {
            return;
        }

        // Any selection other than the ref-doc storage counts as the operator's choice. This
        // includes any selection while no ref-doc storage is known.
        if (SelectedStorage is not null
            && !string.Equals(SelectedStorage.Code, _storageFromRefDocs, StringComparison.OrdinalIgnoreCase))
        {
            return; // operator already overrode the preselect
        }

        // The selected ref docs that carry a storage must all agree on one;
        // different storages leave the picker to the operator.
        var distinct = RefDocItems
            .Where(r => r.IsSelected && !string.IsNullOrWhiteSpace(r.StorageCode))
            .Select(r => r.StorageCode!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Zero or several storages leave the picker and _storageFromRefDocs as they were.
        if (distinct.Count != 1)
        {
            return;
        }

        // Recorded before the options check so a later load still preselects it.
        _storageFromRefDocs = distinct[0];
        if (StorageOptions.Count == 0)
        {
            return; // picker not loaded yet — LoadStorageOptionsAsync preselects it
        }

        SelectedStorage = StorageOptions.FirstOrDefault(s =>
            string.Equals(s.Code, _storageFromRefDocs, StringComparison.OrdinalIgnoreCase));
    }

    private async Task ResolveWithSupervisorAsync(int budget, int used)
    {
        // The read budget is spent, so the dialog always asks for a supervisor.
        var result = await _plateBypass.ShowAsync(
            TruckContainerNo ?? string.Empty, RecognizedPlate ?? string.Empty,
            requireSupervisor: true);

        switch (result.Outcome)
        {
            case PlateBypassOutcome.ManualPlate:
                // A typed plate still has to match the entry pass plate.
                if (PlatesMatch(result.ManualPlate, TruckContainerNo))
                {
                    RecognizedPlate = result.ManualPlate ?? string.Empty;
                    PlateVerdict = "Valid";
                    PlateStatus = string.IsNullOrWhiteSpace(result.SupervisorUser)
                        ? "Plate confirmed manually: " + RecognizedPlate
                        : "Plate confirmed manually under " + result.SupervisorUser + ": " + RecognizedPlate;
                    _notification.ShowSuccess(
                        "Plate '" + RecognizedPlate + "' matches the entry pass. You can submit the weighing.");
                    // A hand-typed plate unlocks the weighing but is flagged as typed.
                    _plateTypedByHand = true;
                    RecordActivity(ActivityKind.PlateBypass,
                        $"Field unlocked after {used} of {budget} reads; plate entered by hand as {RecognizedPlate}, which matches the entry pass.",
                        result.SupervisorUser, supervisorUserId: result.SupervisorUserId, note: result.Note);
                }
                else
                {
                    // A mismatch records no activity, and the plate state stays as it was.
                    PlateStatus = $"'{result.ManualPlate}' does not match {TruckContainerNo} — gate still closed.";
                    _notification.ShowWarning(
                        $"'{result.ManualPlate}' does not match the entry pass plate ({TruckContainerNo}). " +
                        "The weighing stays blocked.");
                }
                break;

            case PlateBypassOutcome.SupervisorOverride:
                // This flag makes PlateGatePassed pass.
                _plateBypassed = true;
                _plateBypassBy = result.SupervisorUser ?? string.Empty;
                PlateStatus = "Gate bypassed by supervisor: " + _plateBypassBy;
                _notification.ShowWarning("Plate gate bypassed by " + _plateBypassBy + ".");
                RecordActivity(ActivityKind.PlateBypass,
                    $"Plate gate bypassed after {used} of {budget} reads; recognised '{RecognizedPlate}' " +
                    $"against entry pass plate {TruckContainerNo}.",
                    _plateBypassBy, supervisorUserId: result.SupervisorUserId, note: result.Note);
                break;

            // Any other outcome, including a cancelled dialog, is recorded as a refusal.
            default:
                PlateStatus = $"Plate re-read limit reached ({used}/{budget}). " +
                              "Supervisor sign-in required to enter the plate manually.";
                RecordActivity(ActivityKind.OverrideRefused,
                    $"Plate re-read limit reached ({used} of {budget}) and no supervisor authorised it.");
                break;
        }
    }

    /// <summary>
    /// Checks the entry pass's allocation and asks a supervisor to approve a
    /// weighing that would pass its threshold. Returns false when the
    /// supervisor refuses — the caller must then stop.
    /// </summary>
    private async Task<bool> EnsureAllocationGateAsync(decimal capturedWeight)
    {
        // One supervisor signs once.
        if (_allocationApprovedBy != null)
        {
            return true;
        }

        // No entry pass means no allocation to eat into — nothing to check.
        if (string.IsNullOrWhiteSpace(EntryPassCode))
        {
            return true;
        }

        AllocationProgressDto? check;
        try
        {
            // Gross Only takes the captured weight as arriving and Tare Only takes it as base;
            // other modes use both stored weights. Math.Abs keeps the netto positive whichever
            // side is heavier, e.g. full 30,000 and empty 12,000 give 18,000 either way.
            var arriving = WeighingMode == WeighingMode.FullWeight ? capturedWeight : FullWeightKg;
            var baseWeight = WeighingMode == WeighingMode.EmptyWeight ? capturedWeight : EmptyWeightKg;
            check = await _api.CheckAllocationAsync(
                EntryPassCode, Math.Abs(arriving - baseWeight));
        }
        catch (Exception ex)
        {
            // Fail open: a failed check must not strand the yard.
            _notification.ShowWarning($"Allocation could not be checked ({ex.Message}). Weighing continues.");
            // A failed check lets the weighing through, but a failed approval dialog below blocks
            // it.
            return true;
        }

        // A null result is treated like no approval needed.
        if (check is null || !check.RequiresApproval)
        {
            return true;
        }

        // No approval service: warn and let the weighing through.
        if (_supervisorApproval is null)
        {
            _notification.ShowWarning(check.Message ?? "Allocation threshold reached.");
            return true;
        }

        SupervisorApprovalResult approval;
        try
        {
            approval = await _supervisorApproval.ShowAsync(new SupervisorApprovalRequest
            {
                Title = "Allocation check",
                Headline = check.BaseQuantityName + " threshold reached",
                Explanation = "a supervisor must authorize this weighing before it can be submitted.",
                PlateNumber = TruckContainerNo ?? string.Empty,
                Facts =
                [
                    new("Vessel", check.VesselName ?? "—"),
                    new("Reference doc", check.RefDocNumber ?? "—"),
                    new("Already out", $"{check.TotalActualNetto:N0} kg"),
                    new("This truck", $"{check.PendingNetto:N0} kg"),
                    new(check.BaseQuantityName, $"{check.BaseQuantity:N0} kg"),
                    new("Would reach", $"{check.ProgressPct:0.##}%", IsAlarming: true),
                    new("Threshold", $"{check.ThresholdPct:0.00}%"),
                ],
            });
        }
        catch (Exception ex)
        {
            _notification.ShowError($"Approval dialog could not be shown ({ex.Message}).");
            // The dialog failing blocks the weighing, unlike the allocation check failing above.
            return false;
        }

        if (approval is null)
        {
            // A null result counts as cancelled, so it is recorded and refused like a refusal.
            approval = SupervisorApprovalResult.Cancelled;
        }

        if (!approval.IsApproved)
        {
            // A refusal is recorded too, with no actor.
            RecordActivity(ActivityKind.OverrideRefused,
                check.Message + " Nobody authorised it.",
                weightKg: check.PendingNetto);
            _notification.ShowError(check.Message ?? "Allocation threshold reached.");
            return false;
        }

        // Setting the approver makes later calls return true at the top without asking again.
        _allocationApprovedBy = approval.SupervisorUser ?? string.Empty;
        _notification.ShowWarning("Allocation approved by " + _allocationApprovedBy + ".");
        RecordActivity(ActivityKind.AllocationApproval,
            check.Message + " Approved.",
            _allocationApprovedBy, supervisorUserId: approval.SupervisorUserId,
            weightKg: check.PendingNetto, note: approval.Note);
        return true;
    }

    /// <summary>
    /// Returns the prefetched tare history for the plate, or fetches it when
    /// none was prefetched for that plate.
    /// </summary>
    private Task<TareHistoryDto> TareHistoryFor(string plate)
    {
        var prefetch = _tareHistoryAhead;
        // The prefetched task is reused only for the same plate, compared without case. That
        // task's result or exception comes back as it is. The caller's plate is not trimmed, so a
        // padded plate misses the prefetch and fetches again.
        return prefetch is { } && string.Equals(_tareHistoryPlate, plate, StringComparison.OrdinalIgnoreCase)
            ? prefetch
            : FetchTareHistoryAsync(plate);
    }

    /// <summary>
    /// Starts fetching the tare history for a Tare Only truck's plate; a later
    /// call for the same plate is ignored.
    /// </summary>
    private void PrefetchTareHistory()
    {
        var plate = (TruckContainerNo ?? string.Empty).Trim();
        // Only a non-NCD Tare Only truck with a plate is prefetched.
        if (plate.Length == 0 || _isNcd || WeighingMode != WeighingMode.EmptyWeight)
        {
            return;
        }

        // A plate already prefetched is not fetched again, whatever its earlier task ended with.
        if (string.Equals(_tareHistoryPlate, plate, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _tareHistoryPlate = plate;
        _tareHistoryAhead = FetchTareHistoryAsync(plate);
    }

    /// <summary>
    /// Fetches the plate's tare history, retrying up to twice on failures the
    /// retry policy allows.
    /// </summary>
    private async Task<TareHistoryDto> FetchTareHistoryAsync(string plate)
    {
        // At most three attempts. On the third failure the filter is false and the exception
        // propagates. Errors the policy rejects propagate on the first attempt.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                return await _api.CheckTareHistoryAsync(
                    plate, excludeWeighingId: ActiveTransactionId);
            }
            catch (Exception ex) when (attempt < TareHistoryRetryPolicy.MaxAttempts && TareHistoryRetryPolicy.ShouldRetry(ex))
            {
                await Task.Delay(TareHistoryRetryPolicy.DelayBefore(attempt));
            }
        }
    }

    private static IReadOnlyList<TareHistoryEntry> RecentTaresOf(TareHistoryDto history) =>
        history.RecentTares
            .Select(t => new TareHistoryEntry(t.TareKg, t.WeighingNumber, t.WeighedAt))
            .ToList();

    /// <summary>
    /// The message shown when the reference document is closed.
    /// </summary>
    private static string ClosedReferenceMessage(OperationModeKind mode) =>
        mode == OperationModeKind.Outbound
            ? "Outbound plan has been Closed, Please Contact to your Supervisor"
            : "Inbound work order has been Closed, Please Contact to your Supervisor";
}
