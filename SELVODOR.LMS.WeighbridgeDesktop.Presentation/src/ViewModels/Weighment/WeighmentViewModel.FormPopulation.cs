/*
 * Loads weighing data into the WB IN / WB OUT form, clears it again, and guards submission. A
 * scanned entry pass fills the fields through PopulateFromLoad, and a plan fills them through
 * PopulateFromPlan. ClearForm wipes every field and flag so that nothing carries over to the next
 * truck. Before submit, EnsurePlateGateAsync sets the plate flags (_plateBypassed, _plateBypassBy,
 * _plateTypedByHand); PlateSourceNote and BuildRemarksWithBypassAudit later read them for audit
 * text, and both ClearForm and PopulateFromLoad reset them. Passes with nothing to weigh at this
 * lane go through ReleaseGatePassAsync, which records the crossing and opens the barrier without
 * arming the form.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Presentation.Services;
using System.ComponentModel.DataAnnotations;
using System.Windows;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment
{
    /// <summary>
    /// WB IN / WB OUT weighing form.
    /// </summary>
    public sealed partial class WeighmentViewModel : ObservableObject
    {
        /// <summary>
        /// Blocks submit until the recognised plate has been confirmed against the entry pass
        /// truck/container number, or a supervisor has explicitly bypassed the check.
        /// </summary>
        private async Task<bool> EnsurePlateGateAsync()
        {
            // When the current plate state already satisfies the gate, the method returns at once
            // and shows no dialog.
            if (PlateGatePassed())
            {
                return true;
            }

            // The loop shows the dialog again after each manual plate that still fails to match.
            // Only a match, a supervisor override or any other outcome leaves it.
            while (true)
            {
                // Null plate values are passed as empty strings, so the dialog always receives
                // non-null text.
                var result = await _plateBypass.ShowAsync(TruckContainerNo ?? string.Empty, RecognizedPlate ?? string.Empty);
                switch (result.Outcome)
                {
                    case PlateBypassOutcome.ManualPlate:
                        // The typed plate replaces the recognised one even when it does not match,
                        // so the next round of the dialog shows what the operator typed.
                        RecognizedPlate = result.ManualPlate ?? string.Empty;
                        if (PlatesMatch(RecognizedPlate, TruckContainerNo))
                        {
                            PlateVerdict = "Valid";
                            PlateStatus = $"Plate confirmed manually: {RecognizedPlate}";
                            // This flag makes PlateSourceNote report the plate as entered by hand
                            // rather than read from the photo.
                            _plateTypedByHand = true;
                            // An activity is recorded only when the result carries a supervisor. A
                            // plain retype that matches is accepted without an audit entry.
                            if (!string.IsNullOrWhiteSpace(result.SupervisorUser))
                            {
                                RecordActivity(ActivityKind.PlateBypass,
                                    $"Field unlocked; plate entered by hand as {RecognizedPlate}, which matches the entry pass.",
                                    result.SupervisorUser, supervisorUserId: result.SupervisorUserId, note: result.Note);
                            }

                            return true;
                        }

                        _notification.ShowWarning("Entered plate still doesn't match. Retype it or use supervisor override.");
                        // This break leaves only the switch, not the while loop, so control
                        // returns to the dialog.
                        break;
                    case PlateBypassOutcome.SupervisorOverride:
                        // The flag stays set until ClearForm or PopulateFromLoad runs. Until then
                        // it adds the bypass tag to the remarks and the bypass note to
                        // PlateSourceNote.
                        _plateBypassed = true;
                        // A missing supervisor name is stored as empty, so the status and warning
                        // texts end with an empty name.
                        _plateBypassBy = result.SupervisorUser ?? string.Empty;
                        PlateStatus = $"Gate bypassed by supervisor: {_plateBypassBy}";
                        _notification.ShowWarning($"Plate gate bypassed by {_plateBypassBy}.");
                        RecordActivity(ActivityKind.PlateBypass,
                            $"Plate gate bypassed at submit; recognised '{RecognizedPlate}' against " +
                            $"entry pass plate {TruckContainerNo}.",
                            _plateBypassBy, supervisorUserId: result.SupervisorUserId, note: result.Note);
                        return true;
                    // Any outcome other than the two handled above blocks the submit. It logs an
                    // OverrideRefused activity and returns false.
                    default:
                        _notification.ShowWarning("Weighing blocked: plate not matched.");
                        RecordActivity(ActivityKind.OverrideRefused,
                            $"Weighing left blocked: recognised '{RecognizedPlate}' does not match " +
                            $"entry pass plate {TruckContainerNo}.");
                        return false;
                }
            }
        }

        /// <summary>
        /// How the plate on this weighing was confirmed, for an audit remark. Empty when it
        /// matched cleanly off the photo, which needs no extra notation.
        /// </summary>
        private string PlateSourceNote()
        {
            // A bypass takes precedence: if the plate was also typed by hand, only the bypass note
            // is returned. Each note starts with a space so it can be appended directly after
            // another sentence.
            if (_plateBypassed)
            {
                return $" Plate gate was bypassed by {_plateBypassBy}.";
            }

            return _plateTypedByHand ? " Plate was entered by hand, not read." : string.Empty;
        }

        private string? BuildRemarksWithBypassAudit()
        {
            // Remarks that are whitespace only count as no remarks, and real remarks are trimmed.
            var baseRemarks = string.IsNullOrWhiteSpace(Remarks) ? null : Remarks.Trim();
            if (!_plateBypassed)
            {
                return baseRemarks;
            }

            var auditTag = $"[Plate gate bypassed by {_plateBypassBy}]";
            // For example, Remarks "  late  " with a bypass by "sup1" gives "late [Plate gate
            // bypassed by sup1]". Empty remarks give the tag alone, and without a bypass the
            // result is null or the trimmed remarks.
            return string.IsNullOrWhiteSpace(baseRemarks) ? auditTag : $"{baseRemarks} {auditTag}";
        }

        /// <summary>
        /// Fills slipData.Charge only when the weighing has an id and the printer routing wants a
        /// charge document for this slip. In every other case, including failures, slipData.Charge
        /// is left as it was.
        /// </summary>
        private async Task AttachChargesAsync(WeighmentSlipData slipData, Guid? weighingId)
        {
            if (weighingId == null)
            {
                return;
            }

            // Checking the routing first avoids the API call when no charge receipt would be
            // printed.
            if (!_printerRouter.Wants(slipData, PrintDocType.Charge))
            {
                return;
            }

            try
            {
                var charge = await _api.GetWeighingChargeAsync(weighingId.Value);
                // A null charge returns without touching slipData.Charge.
                if (charge is null)
                {
                    return;
                }

                slipData.Charge = new ChargeSlipInfo
                {
                    QueuedAt = charge.QueuedAt,
                    WeighCharge = charge.WeighCharge,
                    OvertimeCharge = charge.OvertimeCharge,
                    LoadingCharge = charge.LoadingCharge,
                    TotalCharge = charge.TotalCharge,
                };
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller carries on with
                // slipData.Charge unchanged.
                Serilog.Log.Warning(ex,
                    "[Print] Charges for {WeighingNumber} could not be read; the charge receipt is skipped.",
                    slipData.WeighingNumber);
            }
        }

        /// <summary>
        /// The weight is formatted with N0 in the current culture; under en-US, 12345.6 kg shows as
        /// "12,346 kg". The task yields the dialog's Yes/No answer.
        /// </summary>
        private Task<bool> ConfirmWeighOutAsync(decimal weightKg)
        {
            return _notification.ShowConfirmAsync(
                $"Submit WB OUT for {WeighingNumber}?\n\n" +
                $"Truck: {TruckContainerNo}\n" +
                $"Weight: {weightKg:N0} kg\n\n" +
                "This completes the weighing and cannot be undone here.",
                WeighOutConfirmTitle, "Yes", "No");
        }

        private Task<bool> ConfirmDeliveryNoteAsync(WeighmentSlipData slipData)
        {
            // Resolves to true only when the operator chooses "Print".
            return _notification.ShowConfirmAsync(
                $"Print the Delivery Note (Surat Jalan) for {slipData.WeighingNumber}?",
                "Delivery Note", "Print", "Do not print");
        }

        [RelayCommand]
        private void ClearField()
        {
            // Releasing sensor evaluation is async; don't block the UI thread on it.
            _sensorReset = ResetStabilitySensorAsync();
            // stopSensor is false because the sensor is being reset just above, so it must not
            // also be stopped here.
            ClearForm(stopSensor: false);
        }

        private void ClearForm(bool stopSensor = true)
        {
            if (stopSensor)
            {
                // ClearForm is synchronous, so the stop is started and not awaited.
                StopStabilitySensorAsync();
            }

            EntryPassCode = string.Empty;
            WeighingNumber = string.Empty;
            TruckContainerNo = string.Empty;
            SjExternal = string.Empty;
            _docNo = string.Empty;
            _consigneeDestination = string.Empty;
            // The tare history is cleared together with its plate, so a history fetched for one
            // truck is never matched to the next.
            _tareHistoryAhead = null;
            _tareHistoryPlate = string.Empty;
            _deliveryNo = string.Empty;
            _loyaltyQrEligible = false;
            _targetWeightKg = null;
            WeighingDate = null;
            Vessel = string.Empty;
            Project = string.Empty;
            Palka = string.Empty;
            CargoOwner = string.Empty; ItemProduct = string.Empty;
            Transporter = string.Empty;
            DriverName = string.Empty;
            TallyOfficer = string.Empty;
            WeighbridgeOfficer = string.Empty;
            Warehouse = string.Empty; Storage = string.Empty; Location = string.Empty; RefDoc = string.Empty;
            SelectedPackaging = null;
            Amount = 0m;
            Destination = string.Empty; ShipTo = string.Empty; Address = string.Empty;
            EmptyWeightKg = 0m; EmptyWeightAt = null;
            FullWeightKg = 0m; FullWeightAt = null;
            NetWeightKg = 0m;
            IsSampling10Bags = false; IsProRate = false; IsTemporary = false;
            HasSealNumber = false; SealNumber = string.Empty;
            // The sampling and seal boxes are emptied in place rather than removed, so the same
            // set of input boxes stays bound to the view.
            foreach (var otp in SamplingBags) otp.Value = string.Empty;
            foreach (var otp in SealNumbers) otp.Value = string.Empty;
            Remarks = string.Empty;
            ActiveTransactionId = null;
            _pendingEntryPassCode = null;
            // Never carry a submitted/2nd-weigh-in flag into the next weighing.
            _wbInSubmitted = false;
            _isTruckLoose = false;
            _isNcd = false;
            _releasingAllowOut = false;
            _finishingAdjust = false;
            _weighInAt = null;
            IsSecondWeighIn = false;
            _plateBypassed = false;
            _plateBypassBy = string.Empty;
            _plateTypedByHand = false;
            _tareApprovedBy = null;
            _allocationApprovedBy = null;
            PlatePhoto = null;
            RecognizedPlate = string.Empty;
            PlateVerdict = string.Empty;
            PlateStatus = string.Empty;
            WeighStageLabel = string.Empty;
            HasActivePlan = false;
            StatusMessage = string.Empty;
            IsStatusError = false;
            OperationMode = null;
            // After a clear, the form defaults to weighing the empty truck.
            WeighingMode = WeighingMode.EmptyWeight;
            SelectedStorage = null;
            SelectedLocation = null;
            // The dropdown option lists are cleared together with their codes and selections, so
            // no stale choice survives into the next pass.
            StorageOptions.Clear();
            LocationOptions.Clear();
            StorageWarning = string.Empty;
            _warehouseCode = string.Empty;
            _productCode = string.Empty;
            Storage_PlannedCode = string.Empty;
            Location_PlannedCode = string.Empty;
            _storageFromRefDocs = string.Empty;
            SelectedAddress = null;
            AddressOptions.Clear();
            // Any tick this form's scope carried when the operator hit Clear/Escape must not outlive it.
            RefDocItems.Clear();
        }

        /// <summary>
        /// Maps a scanned entry pass into the form. The plate state and approvals are reset first,
        /// and the stage decides which weight side is already filled and which one is being weighed
        /// now.
        /// </summary>
        private void PopulateFromLoad(EntryPassLoadDto dto)
        {
            // The OCR plate belongs to the previous weighing only — a new pass starts unverified.
            RecognizedPlate = string.Empty;
            PlateVerdict = string.Empty;
            PlateStatus = string.Empty;
            PlatePhoto = null;
            _plateBypassed = false;
            _plateBypassBy = string.Empty;
            _plateTypedByHand = false;
            _tareApprovedBy = null;
            _allocationApprovedBy = null;

            // Submitted (WB OUT / 2nd weigh-in) → remember the transaction so we submit as Update;
            // otherwise this is 1st weigh-in → submit as Create.
            ActiveTransactionId = dto.WeighingId != Guid.Empty ? dto.WeighingId : null;
            // The entry pass code is kept only on the create path. A dto with an empty WeighingId
            // yields a null ActiveTransactionId and keeps the code; an existing id keeps the id
            // and drops the code.
            _pendingEntryPassCode = dto.WeighingId != Guid.Empty ? null : dto.EntryPassCode;
            _isTruckLoose = dto.IsTruckLoose;
            _isNcd = dto.IsNcd;
            // Original 1st weigh-in instant.
            _weighInAt = dto.WeighInAt;
            IsProRate = dto.IsProrate;
            IsTemporary = dto.IsTemporary;
            // All four conditions must hold. A null HeldWeight or one of 0 fails the "is > 0"
            // pattern, so the pass is not treated as an allowed-out release.
            _releasingAllowOut = dto.Stage == "WbOut" && dto.IsProrate &&
                                 dto.IsAllowOut && dto.HeldWeight is > 0;
            // Set only for a WbOut prorate load flagged as needing adjustment.
            _finishingAdjust = dto.Stage == "WbOut" && dto.IsProrate && dto.IsNeedAdjustment;
            // Only an auto-detected stage may resync here; a manual Stage In/Out choice survives a reload.
            if (!IsWeighStageManual)
            {
                WeighStage = dto.Stage == "WbOut"
                    ? global::SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.WeighStage.WbOut
                    : global::SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.WeighStage.WbIn;
            }

            WeighingNumber = dto.WeighingNumber;
            // The weighing date is stamped now in UTC rather than taken from the dto.
            WeighingDate = DateTime.UtcNow;
            TruckContainerNo = dto.TruckContainerNo;
            SjExternal = dto.SjExternal;
            CargoOwner = dto.CargoOwner; ItemProduct = dto.ItemProduct;
            Transporter = dto.Transporter; DriverName = dto.DriverName; ShipTo = dto.ShipTo;
            _salesOrderNo = dto.SalesOrderNo;
            _consigneeDestination = string.Empty;
            _docNo = dto.DocNo;
            _deliveryNo = dto.DeliveryNo;
            _qrEncryptedWeighingNo = dto.QrEncryptedWeighingNo;
            _loyaltyQrEligible = dto.LoyaltyQrEligible;
            _targetWeightKg = dto.TargetWeightKg;
            Address = dto.Address;
            // Refresh the address dropdown for this load's ShipTo.
            if (dto.ShipToCustomerId is { } loadShipToCustomerId)
            {
                // Not awaited, so the address options arrive after population finishes. Without a
                // customer id the address list is not reloaded here.
                _ = LoadAddressOptionsAsync(loadShipToCustomerId);
            }

            Warehouse = dto.Warehouse; Storage = dto.Storage; Location = dto.Location;
            _warehouseCode = dto.WarehouseCode;
            _productCode = dto.ProductCode;
            Storage_PlannedCode = dto.StorageCode;
            // The ref-doc storage value is cleared before the storage options reload, which also
            // runs unawaited.
            _storageFromRefDocs = string.Empty;
            Location_PlannedCode = dto.LocationCode;
            _ = LoadStorageOptionsAsync();
            Palka = dto.Palka;
            OperationMode = dto.OperationMode;
            // Each loaded entry pass owns a fresh RefDoc set; never carry a dropdown selection across.
            RefDocItems.Clear();
            // The shares are recomputed over the now-empty RefDoc set.
            RecalcRefDocShares();

            // Only the exact string "WbOut" counts as WB OUT; any other stage value is handled as
            // WB IN.
            if (dto.Stage == "WbOut")
            {
                _wbInSubmitted = true;
                WeighStageLabel = "WB OUT";
                // If the first weighing was the tare, the stored weight fills the empty side and
                // this visit weighs full. For example, tare-first with ExistingWeight 8000 gives
                // EmptyWeightKg 8000 and FullWeight mode. A null ExistingWeight becomes 0.
                if (dto.FirstWeighingIsTare)
                {
                    EmptyWeightKg = dto.ExistingWeight ?? 0m;
                    EmptyWeightAt = dto.WeighInAt;
                    WeighingMode = WeighingMode.FullWeight;
                }
                else
                {
                    FullWeightKg = dto.ExistingWeight ?? 0m;
                    FullWeightAt = dto.WeighInAt;
                    WeighingMode = WeighingMode.EmptyWeight;
                }

                // Releasing an allowed-out pass: the held weight fills the other side, stamped now.
                if (_releasingAllowOut)
                {
                    if (dto.FirstWeighingIsTare)
                    {
                        // HeldWeight is non-null here because _releasingAllowOut required it to be
                        // above zero.
                        FullWeightKg = dto.HeldWeight!.Value;
                        FullWeightAt = DateTime.UtcNow;
                    }
                    else
                    {
                        EmptyWeightKg = dto.HeldWeight!.Value;
                        EmptyWeightAt = DateTime.UtcNow;
                    }
                }
            }
            else
            {
                _wbInSubmitted = false;
                WeighStageLabel = "WB IN";
                // A WB IN load starts with both weights at zero. The mode weighs whichever side
                // the dto says comes first.
                EmptyWeightKg = 0m;
                FullWeightKg = 0m;
                WeighingMode = dto.FirstWeighingIsTare ? WeighingMode.EmptyWeight : WeighingMode.FullWeight;
            }

            // Set last, after every field for the pass is in place.
            HasActivePlan = true;
        }

        /// <summary>
        /// Releases the gate for a pass that carries nothing to weigh at this lane: records the
        /// lane's crossing and opens the barrier, without arming the weighing form.
        /// Returns false when the pass does not open on scan here.
        /// </summary>
        private async Task<bool> ReleaseGatePassAsync(EntryPassLoadDto dto)
        {
            // A manually chosen stage is passed to the lane lookup; an auto-detected stage passes
            // null.
            var lane = TruckLooseGate.CrossingAt(_gateArea, IsWeighStageManual ? WeighStage : null);
            // Returning false means nothing was recorded or opened and the form is untouched.
            if (!TruckLooseGate.OpensOnScan(dto.GatePassOnlyAt, dto.TruckSecondInAt, lane))
            {
                return false;
            }

            try
            {
                await _api.ReleaseGatePassAsync(new GatePassRequest
                {
                    EntryPassCode = dto.EntryPassCode,
                    GateArea = lane.ToString(),
                });
            }
            catch (Exception ex)
            {
                // No crossing = no release: the pass is still waiting here and a later scan at
                // this lane must be able to retry it, so the gate stays shut on a failed write.
                ClearForm();
                StatusMessage = $"Could not record the pass for {dto.EntryPassCode} — gate stays shut";
                IsStatusError = true;
                _notification.ShowError($"The crossing was not recorded, so the gate was not opened: {ex.Message}");
                // Returns true even though the write failed, because this method has already
                // handled the scan. The pass stays pending, so a later scan at this lane can try
                // again.
                return true;
            }

            // The gate opens only after the crossing has been recorded. The activity is logged
            // whether or not the barrier confirmed opening.
            var opened = await _gate.OpenWithAutoCloseAsync();
            RecordActivity(ActivityKind.Tap,
                $"Entry pass {dto.EntryPassCode} passed through — nothing to weigh at this lane.");
            // ClearForm empties StatusMessage, so it must run before the status texts below are
            // set.
            ClearForm();

            if (opened)
            {
                StatusMessage = $"Gate opened — {dto.EntryPassCode} is passing through, nothing to weigh here";
                IsStatusError = false;
            }
            else
            {
                StatusMessage = $"Nothing to weigh here for {dto.EntryPassCode}, but the gate did not open — open it manually";
                IsStatusError = true;
                _notification.ShowError("Truck may pass, but the barrier gate did not confirm it opened.");
            }

            return true;
        }

        /// <summary>
        /// Fills the form from a plan. Unlike PopulateFromLoad, it leaves the weights, the plate
        /// flags and the stage untouched. _docNo takes the plan's SjExternal, and a missing plan
        /// date falls back to now in UTC.
        /// </summary>
        private void PopulateFromPlan(WeighmentPlanDto plan)
        {
            WeighingNumber = plan.WeighingNumber;
            TruckContainerNo = plan.TruckContainerNo;
            SjExternal = plan.SjExternal;
            _docNo = plan.SjExternal;
            _deliveryNo = string.Empty;
            WeighingDate = plan.WeighingDate ?? DateTime.UtcNow;
            Vessel = plan.Vessel; Project = plan.Project;
            CargoOwner = plan.CargoOwner; ItemProduct = plan.ItemProduct;
            Transporter = plan.Transporter;
            Warehouse = plan.Warehouse; Storage = plan.Storage; Location = plan.Location;
            RefDoc = plan.RefDoc;
            SelectedPackaging = MatchPackaging(null, plan.Packaging);
            Destination = plan.Destination; ShipTo = plan.ShipTo; Address = plan.Address;
            OperationMode = plan.OperationMode;
            // The previous rows are cleared first so the plan's RefDoc rows replace them instead
            // of being appended.
            RefDocItems.Clear();
            foreach (var refDoc in plan.RefDocItems)
            {
                // Rows are added through TrackRefDocRow rather than straight into RefDocItems.
                TrackRefDocRow(new RefDocItemViewModel
                {
                    RefDocNo = refDoc.RefDocNo,
                    RemainingQty = refDoc.RemainingQty,
                    TakeQty = refDoc.TakeQty,
                    TotalBags = refDoc.TotalBags,
                });
            }
            HasActivePlan = true;
        }
    }
}
