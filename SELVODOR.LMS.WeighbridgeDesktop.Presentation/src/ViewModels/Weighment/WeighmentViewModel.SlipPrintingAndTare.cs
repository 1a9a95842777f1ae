/*
 * Builds and prints weighment slips, and holds back empty-weight saves until the tare passes a
 * tolerance check. PrintSlipAsync takes the view model's bound fields and the weights passed in,
 * builds a WeighmentSlipData from them, attaches charges for the weighing and hands the slip to
 * the printer router. For final WbOut slips it may also send a loyalty QR request.
 * EnsureTareWithinToleranceAsync compares the current empty weight with the truck's tare history
 * and asks a supervisor when the rule requires it. It stores the approval in _tareApprovedBy, so
 * later calls return true at once while that field stays set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

public sealed partial class WeighmentViewModel : ObservableObject
{
    /// <summary>
    /// Carries both weight readings and their optional timestamps into PrintSlipAsync as one value;
    /// null times pass to the slip unchanged.
    /// </summary>
    private readonly record struct SlipWeights(decimal Tare, DateTime? TareAt, decimal Gross, DateTime? GrossAt);

    /// <summary>
    /// Stage selects which slip is produced; when weighingId is null, charges are attached with a
    /// null id and no loyalty QR is sent.
    /// </summary>
    private async Task PrintSlipAsync(SlipWeights weights, PrintStage stage, Guid? weighingId)
    {
        try
        {
            var (tare, tareAt, gross, grossAt) = weights;

            // Storage prefers the selected storage as "Code - Name" and falls back to the
            // free-text Storage field. Only ticked reference documents are copied. Seal numbers
            // become an empty list unless HasSealNumber is set, whitespace-only remarks become
            // null, and a missing OperationMode defaults to Outbound.
            var slipData = new WeighmentSlipData
            {
                WeighingLine          = BridgeName ?? string.Empty,
                EntryPassCode         = EntryPassCode,
                WeighingNumber        = WeighingNumber,
                SjExternal            = SjExternal,
                TruckContainerNo      = TruckContainerNo,
                Transporter           = Transporter,
                DriverName            = DriverName,
                TallyOfficer          = TallyOfficer,
                WeighbridgeOfficer    = WeighbridgeOfficer,
                ItemProduct           = ItemProduct,
                CargoOwner            = CargoOwner,
                Packaging             = Packaging,
                Vessel                = Vessel,
                Project               = Project,
                Storage               = SelectedStorage != null ? $"{SelectedStorage.Code} - {SelectedStorage.Name}" : Storage,
                ProductCode           = _productCode,
                DocNo                 = _docNo,
                DeliveryNo            = _deliveryNo,
                SalesOrderNo          = _salesOrderNo,
                ConsigneeDestination  = _consigneeDestination,
                QrEncryptedWeighingNo = _qrEncryptedWeighingNo,
                TargetWeightKg        = _targetWeightKg,
                LoyaltyQrEligible     = _loyaltyQrEligible,
                OperationMode         = OperationMode ?? SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.OperationMode.Outbound,
                Stage                 = stage,
                TareWeightKg          = tare,
                TareWeightAt          = tareAt,
                GrossWeightKg         = gross,
                GrossWeightAt         = grossAt,
                Warehouse             = Warehouse,
                Location              = Location,
                Destination           = Destination,
                Address               = Address,
                ShipTo                = ShipTo,
                SelectedRefDocs       = RefDocItems
                    .Where(r => r.IsSelected)
                    .Select(r => new RefDocItemDto
                    {
                        RefDocNo       = r.RefDocNo,
                        RemainingQty   = r.RemainingQty,
                        TakeQty        = r.TakeQty,
                        TotalBags      = r.TotalBags
                    })
                    .ToList(),
                SealNumber            = HasSealNumber ? SealNumber : null,
                SealNumbers           = (HasSealNumber ? CollectBoxValues(SealNumbers) : null) ?? [],
                Remarks               = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks,
                PrintedAt             = DateTime.UtcNow,
            };

            // Charges are attached before routing so that the slip the printer receives already
            // contains them.
            await AttachChargesAsync(slipData, weighingId);

            // The router gets a callback that confirms a delivery note against this same slip
            // data, which it can call while routing.
            await _printerRouter.RouteAsync(slipData,
                confirmDeliveryNote: () => ConfirmDeliveryNoteAsync(slipData));
            // TADA loyalty QR hand-off for eligible final slips.
            if (stage == PrintStage.WbOut && _printerRouter.WantsLoyaltyQr(slipData) && weighingId.HasValue)
                await _api.SendTadaLoyaltyQrAsync(weighingId.Value);
        }
        catch (Exception ex)
        {
            // Print failures are reported to the operator, not rethrown.
            _uiThread.Post(() => _notification.ShowWarning($"Print error: {ex.Message}"));
        }
    }

    /// <summary>
    /// The tare-tolerance gate.
    ///
    /// Compares this weighing's tare with the truck's previous one; if it is
    /// out of line it raises the supervisor-approval window.
    /// Returns <c>true</c> when the save may go ahead — the tare is within
    /// tolerance, or a supervisor approved it.
    /// </summary>
    private async Task<bool> EnsureTareWithinToleranceAsync()
    {
        // Only empty-weight weighings are checked; those with _isNcd set, or already approved by a
        // supervisor, pass straight through.
        if (WeighingMode != WeighingMode.EmptyWeight || _isNcd || _tareApprovedBy is not null)
            return true;

        // The truck number is trimmed, so a blank or whitespace-only value skips the check,
        // because there is no history to look up.
        var truckContainerNo = (TruckContainerNo ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(truckContainerNo))
            return true;

        TareToleranceCheck check;
        try
        {
            var previous = await TareHistoryFor(truckContainerNo);
            // With no history, an Unavailable check is built using the fallback tolerance.
            // Otherwise the rule compares the current tare with the previous one using the
            // history's own tolerance, and the recent tares are attached for the approval window.
            check = previous is null
                ? TareToleranceCheck.Unavailable(EmptyWeightKg, TareToleranceRule.FallbackToleranceKg)
                : TareToleranceRule.Evaluate(EmptyWeightKg, previous.PreviousTareKg, previous.ToleranceKg)
                      with { RecentTares = RecentTaresOf(previous) };
        }
        catch (Exception ex)
        {
            // A failed history lookup does not let the save through; it falls back to the same
            // Unavailable check used when no history exists.
            _notification.ShowWarning(
                $"Tare history check failed ({ex.Message}). Supervisor approval is required.");
            check = TareToleranceCheck.Unavailable(EmptyWeightKg, TareToleranceRule.FallbackToleranceKg);
        }

        if (!check.RequiresApproval)
            return true;

        TareApprovalResult result;
        try
        {
            // A null dialog result counts as Cancelled, so closing the window without a decision
            // blocks the save.
            result = await _tareApproval.ShowAsync(check, truckContainerNo) ?? TareApprovalResult.Cancelled;
        }
        catch (Exception ex)
        {
            // If the window cannot be shown, the save is blocked rather than allowed unchecked.
            _notification.ShowError(
                $"Tare approval dialog could not be shown ({ex.Message}).");
            return false;
        }

        if (!result.IsApproved)
        {
            // The refusal is logged with wording that depends on the outcome. The +#,##0;-#,##0
            // format always shows a sign, so a difference of 150 prints "+150" and -1200 prints
            // "-1,200".
            RecordActivity(
                ActivityKind.OverrideRefused,
                check.Outcome == TareToleranceOutcome.NoHistory
                    ? "Tare could not be checked against this truck's history and nobody approved it."
                    : $"Tare differs by {check.DifferenceKg:+#,##0;-#,##0} kg against an allowance of {check.ToleranceKg:N0} kg, and nobody approved it.",
                weightKg: EmptyWeightKg);

            _notification.ShowError(
                check.Outcome == TareToleranceOutcome.NoHistory
                    ? "Tare could not be checked against this truck's history. Supervisor approval is required."
                    : $"Tare differs from the previous weighing by {check.DifferenceKg:+#,##0;-#,##0} kg " +
                      $"(allowed ± {check.ToleranceKg:N0} kg). Supervisor approval is required.");
            return false;
        }

        // A null supervisor name is stored as an empty string, so _tareApprovedBy still becomes
        // non-null and later calls return at the first guard.
        _tareApprovedBy = result.SupervisorUser ?? string.Empty;
        // Surface the approver so the operator sees the tare is now authorised —
        // otherwise an approved save looks identical to an unchecked one.
        _notification.ShowWarning($"Tare approved by {_tareApprovedBy}.");
        // The approval log records the supervisor's name, user id and note alongside the weight
        // that was approved.
        RecordActivity(
            ActivityKind.TareApproval,
            check.Outcome == TareToleranceOutcome.NoHistory
                ? "Tare could not be checked against this truck's history; approved anyway."
                : $"Tare differs by {check.DifferenceKg:+#,##0;-#,##0} kg against an allowance of {check.ToleranceKg:N0} kg; approved.",
            supervisor: _tareApprovedBy,
            weightKg: EmptyWeightKg,
            supervisorUserId: result.SupervisorUserId,
            note: result.Note);
        return true;
    }
}
