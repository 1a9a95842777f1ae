using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Hardware;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Activity;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

public sealed partial class WeighmentViewModel : ObservableObject
{
    /// <summary>ColumnSpan for the “Transporter name” value cell: when the
    /// transporter is “Own” the field spans the whole row; otherwise it sits in
    /// its own column.</summary>
    public int TransporterFieldSpan => TransporterOwnRow ? 4 : 1;

    /// <summary>Raises change notifications for all derived layout hooks the
    /// details grid keys off.</summary>
    private void AnnounceDetailLayout()
    {
        // Every derived layout property the details grid binds to has to be listed here, or it
        // will not refresh.
        OnPropertyChanged(nameof(DetailFieldSpan));
        OnPropertyChanged(nameof(VesselRow));
        OnPropertyChanged(nameof(ProjectRow));
        OnPropertyChanged(nameof(CargoOwnerRow));
        OnPropertyChanged(nameof(ItemProductRow));
        OnPropertyChanged(nameof(TallyOfficerRow));
        OnPropertyChanged(nameof(WeighbridgeOfficerRow));
        OnPropertyChanged(nameof(TransporterRow));
        OnPropertyChanged(nameof(TransporterOwnRow));
        OnPropertyChanged(nameof(TransporterLabelColumn));
        OnPropertyChanged(nameof(TransporterFieldColumn));
        OnPropertyChanged(nameof(TransporterFieldSpan));
    }

    public bool IsWeighStageManual => _stageSelection == WeighStageSelection.Manual;

    // ─── Expected / maximum weight from the matched packaging ─────────────
    // The multiplier stands for the packaging: kg per bag (or a signed offset). The
    // tolerance says by how much the real weight may exceed that product.
    /// <summary>The selected packaging's name — feeds the summary’s “for <packaging>” clause.</summary>
    public string Packaging => SelectedPackaging?.Name ?? string.Empty;

    /// <summary>Expected gross kg for the quantity taken: the quantity × the packaging's
    /// multiplier (kg per bag, negative for a deduction). Null when either is missing —
    /// the Weighing Weight the tolerance is layered on.</summary>
    public decimal? ExpectedWeightKg
    {
        get
        {
            // A quantity of 0 or less gives null, not 0 kg.
            if (SelectedPackaging?.Multiplier is not { } multiplier || Amount <= 0)
            {
                return null;
            }
            return Amount * multiplier;
        }
    }

    /// <summary>The heaviest a truck may still be accepted at before it is stopped as
    /// overloaded: the expected weight plus the packaging's percentage tolerance.</summary>
    public decimal? MaxAllowedWeightKg
    {
        get
        {
            if (ExpectedWeightKg is not { } expected)
            {
                return null;
            }
            // The tolerance is a percentage of the expected weight. For example, 20 bags × 50 kg =
            // 1,000 kg, and a 2 % tolerance gives a maximum of 1,020 kg. A missing tolerance
            // counts as 0, so the maximum equals the expected weight.
            return expected + (expected * (SelectedPackaging?.Tolerance ?? 0) / 100m);
        }
    }

    public string PackagingSummary
    {
        get
        {
            if (ExpectedWeightKg is not { } expected || MaxAllowedWeightKg is not { } max)
            {
                return string.Empty;
            }
            // N0 rounds both figures to whole kilograms for display only. The limits themselves
            // keep their decimals.
            return $"= {expected:N0} kg (max {max:N0} kg)";
        }
    }

    // ─── Shipping Address + Destination ───────────────────────────────────

    public Func<string, CancellationToken, Task<IEnumerable<object>>> DestinationPopulator
        => SearchCitiesAsync;

    private async Task<IEnumerable<object>> SearchCitiesAsync(string term, CancellationToken ct)
    {
        try
        {
            // A null term is sent as empty. Any failure gives an empty suggestion list instead of
            // an error.
            var cities = await _api.SearchCitiesAsync(term ?? string.Empty, ct);
            return cities.Select(c => c.Display).ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "City search failed for {Term}", term);
            return Array.Empty<object>();
        }
    }

    /// <summary>Loads the customer's shipping addresses for the suggestion list, and
    /// selects the one matching the current address, else the first one.</summary>
    private async Task LoadAddressOptionsAsync(Guid customerId, CancellationToken ct = default)
    {
        try
        {
            var addresses = await _api.GetCustomerShippingAddressesAsync(customerId, ct);
            // If the lookup throws, the clear is never reached and the previous options stay.
            AddressOptions.Clear();
            foreach (var a in addresses
                         .Select(static a => a.Address)
                         .Where(static a => !string.IsNullOrWhiteSpace(a))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                AddressOptions.Add(a);
            }

            // Pin the stamped Shipping Address as the selected option when it matches
            // (case-insensitive) one in the customer's saved list.
            SelectedAddress = AddressOptions.FirstOrDefault(a =>
                string.Equals(a, Address, StringComparison.OrdinalIgnoreCase))
                ?? AddressOptions.FirstOrDefault();
            // When the customer has no saved addresses, the current Address is cleared to empty.
            Address = SelectedAddress ?? string.Empty;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Shipping address lookup failed for customer {CustomerId}", customerId);
        }
    }

    private static ObservableCollection<OtpEntry> CreateBoxes()
    {
        var boxes = new ObservableCollection<OtpEntry>();
        // Hard OTP is a fixed 10-digit code.
        const int hardOtpDigitCount = 10;
        for (int i = 0; i < hardOtpDigitCount; i++)
        {
            boxes.Add(new OtpEntry());
        }
        return boxes;
    }

    private static List<string>? CollectBoxValues(ObservableCollection<OtpEntry> boxes)
    {
        var values = new List<string>();
        // Blank boxes are skipped, so the entered digits close up. With nothing entered the result
        // is null rather than an empty list.
        foreach (var d in boxes) { if (!string.IsNullOrWhiteSpace(d.Value)) values.Add(d.Value.Trim()); }
        return values.Count > 0 ? values : null;
    }

    // ─── Layout ───────────────────────────────────────────────────────────

    public int OtpColumns => IsColumnsLayout ? 1 : 2;
    public int EntryPassSpan => IsColumnsLayout ? 4 : 1;

    public bool CanSubmit => !IsLoadingDetails && !IsSubmitting;
    public string SubmitLabel => IsSubmitting ? "Submitting…" : "Submit";

    /// <summary>Recomputes <see cref="NetWeightKg"/> from the two captured weights
    /// and re-splits the Quantity Taken Planned across the items that have one.</summary>
    private void RecalcNet()
    {
        // Net stays 0 until both weights are captured. For example, a full weight of 32,400 kg and
        // an empty weight of 12,150 kg give a net of 20,250 kg.
        NetWeightKg = EmptyWeightKg > 0 && FullWeightKg > 0
            ? FullWeightKg - EmptyWeightKg
            : 0;
        // The split uses Amount rounded to a whole number, with halves rounded away from zero, so
        // 12.5 becomes 13.
        RecalcRefDocShares();
    }

    // ─── Reference-document selection ────────────────────────────────────

    private void OnRefDocRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RefDocItemViewModel.IsSelected))
        {
            return;
        }

        // Unticked rows drop their take-qty entirely.
        if (sender is RefDocItemViewModel toggled && !toggled.IsSelected)
        {
            // Zeroing TakeQty matters for the share split, which takes rows that are selected or
            // still have TakeQty above 0. An unticked row with a leftover quantity would still get
            // a share.
            toggled.TakeQty = 0;
            toggled.TotalBags = 0;
        }

        // In export mode only one reference document may be ticked at a time:
        // ticking a row clears every other selected row.
        if (sender is RefDocItemViewModel ticked && ticked.IsSelected)
        {
            if (OperationMode == SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.OperationMode.Export)
            {
                // The ToList snapshot is taken before any row changes. Clearing each other row
                // re-enters this handler as an untick, which zeroes that row and re-splits. The
                // split at the end of the outer call is the one that counts.
                foreach (var other in RefDocItems.Where(r => r.IsSelected && !ReferenceEquals(r, ticked)).ToList())
                {
                    other.IsSelected = false;
                }
            }
        }

        RecalcRefDocShares();
        ApplyStorageFromRefDocs();
    }
    private void TrackRefDocRow(RefDocItemViewModel row)
    {
        // Removing the handler first means a row tracked twice is still subscribed only once.
        row.PropertyChanged -= OnRefDocRowChanged;
        row.PropertyChanged += OnRefDocRowChanged;
        RefDocItems.Add(row);
    }
    /// <summary>
    /// Recomputes each selected row's <c>Quantity Taken</c> + <c>Total Bags</c> from
    /// the shared amount and <c>NetWeight</c>, distributed across the
    /// currently-selected reference documents.
    /// </summary>
    private void RecalcRefDocShares()
        => RefDocShareCalculator.Apply(
             RefDocItems.Where(r => r.IsSelected || r.TakeQty > 0).ToList(),
             NettoKg ?? 0m,
             (int)Math.Round(Amount, MidpointRounding.AwayFromZero));

    /// <summary>Adopts a re-opened weighing transaction into the open form: the
    /// active id the stage actions target and its weighing number.</summary>
    private void AdoptOpenedWeighing(WeighingTransactionDto opened)
    {
        ActiveTransactionId = opened.Id;
        WeighingNumber = opened.WeighingNumber;
        // The pending entry-pass code is dropped once a transaction is adopted.
        _qrEncryptedWeighingNo = opened.QrEncryptedWeighingNo;
        _pendingEntryPassCode = null;
    }

    /// <summary>Best-effort details stamp for an entry pass; a failure is ignored.</summary>
    private async Task StampWeighingDetailsAsync(string code)
    {
        try
        {
            await _api.LoadEntryPassDetailsAsync(new WeighInLoadDetailsRequest
            {
                EntryPassCode = code,
                NeedsLoyaltyQr = _printerRouter.PrintsLoyaltyQrAnywhere,
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Submits the capture summary, answering the backend's
    /// allocation-limit stop inline: a server raising again after a choice
    /// is surfaced untouched.</summary>
    private async Task<WeighingTransactionDto?> SubmitWeighInAnsweringAllocationLimitAsync(
        Func<WeighInSubmitRequest> buildRequest)
    {
        try
        {
            // buildRequest is called again for each attempt, so the retry below carries the
            // IsProRate and IsTemporary flags set after the first refusal. A prebuilt request
            // would resend the same refused payload.
            return await _api.SubmitWeighInAsync(buildRequest());
        }
        catch (LmsApiException ex) when (ex.Code == AllocationLimitCode && _allocationLimit is not null)
        {
            var choice = await _allocationLimit.ShowAsync(ex.ServerMessage);
            if (choice == AllocationLimitChoice.Cancelled)
            {
                throw; // keep blocking; the caller's catch surfaces the message
            }

            // Every answer other than Stop marks Pro Rate. ProRateTemporary adds Temporary on top.
            IsProRate = true;
            if (choice == AllocationLimitChoice.ProrateAndTemporary)
            {
                IsTemporary = true;
            }

            RecordActivity(
                ActivityKind.Tap,
                choice == AllocationLimitChoice.ProrateAndTemporary
                    ? "Allocation limit answered: marked Pro Rate + Temporary."
                    : "Allocation limit answered: marked Pro Rate.");

            // This retry sits outside the exception filter. A second allocation-limit refusal goes
            // straight to the caller and does not reopen the dialog. The flags set above stay set
            // even if this call fails.
            return await _api.SubmitWeighInAsync(buildRequest());
        }
    }

    /// <summary>
    /// Lets the same entry-pass code be scanned again right away, bypassing the
    /// repeat-tap dedupe in <see cref="OnCodeScanned"/>.
    /// </summary>
    private void AllowSameTapAgain() => _lastScannedCode = string.Empty;

    private void OnCodeScanned(string code)
    {
        // Strip non-printing characters the scanner may add so the code compares
        // equal to its bare form.
        string normalized = ScanTap.Collapse(code);
        // A scan made only of non-printing characters collapses to empty and is dropped.
        if (normalized.Length == 0)
        {
            return;
        }

        // A test-print pass never goes to the load.
        if (ScanTap.IsTestPrint(normalized))
        {
            return;
        }

        // A submit is finalising: a late scan must not re-load the pass.
        if (_formHeldBySubmit)
        {
            return;
        }

        // A repeat scan of the gate pass just released is ignored.
        var now = _clock.GetUtcNow().UtcDateTime;
        // This runs before the last-scan memory is updated, so a suppressed gate-pass repeat does
        // not restart the ordinary dedupe window.
        if (ScanTap.IsGatePassRepeat(normalized, _gatePassCode, now - _gatePassAt))
        {
            return;
        }

        bool isRepeat = ScanTap.IsRepeat(normalized, _lastScannedCode, now - _lastScannedAt);
        // The timestamp moves even on a repeat. A code tapped again and again keeps extending its
        // own suppression window.
        _lastScannedCode = normalized;
        _lastScannedAt = now;
        if (isRepeat)
        {
            return;
        }

        EntryPassCode = normalized;

        // LoadPlanAsync reads this flag for the activity log and resets it in its finally block.
        _passCameFromScanner = true;
        LoadPlanCommand.Execute(null);
    }

    // ─── Commands ───────────────────────────────────────────────────────

    [RelayCommand]
    private async Task LoadPlanAsync()
    {
        if (string.IsNullOrWhiteSpace(EntryPassCode)) return;

        if (_formHeldBySubmit)
        {
            _notification.ShowWarning(
                "Wait for the current submit to finish before loading another entry pass.");
            return;
        }

        if (IsWeighStageManual && WeighStage is null)
        {
            StatusMessage = "Pick WB IN or WB OUT before scanning an entry pass";
            IsStatusError = true;
            _notification.ShowWarning("Choose WB IN or WB OUT before scanning an entry pass.");
            return;
        }

        // Reentrancy claim: a double scan must not run two loads at once.
        if (Interlocked.CompareExchange(ref _loadInFlight, 1, 0) != 0)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Loading...";
        IsStatusError = false;
        // The trimmed code is captured before any await, so the gate-pass guard records the code
        // actually requested even if PopulateFromLoad changes EntryPassCode.
        string requestedCode = EntryPassCode.Trim();
        try
        {
            var dto = await _api.LoadEntryPassAsync(new WeighInLoadRequest
            {
                EntryPassCode = EntryPassCode,
                CreateIfMissing = false,
            });
            // On a released gate pass, the repeat-tap memory is cleared first and then the
            // gate-pass window is set. From then on only the gate-pass guard suppresses that code.
            if (await ReleaseGatePassAsync(dto))
            {
                AllowSameTapAgain();
                _gatePassCode = requestedCode;
                _gatePassAt = _clock.GetUtcNow().UtcDateTime;
                return;
            }
            // The form is filled before the closed and second-visit checks, so a refused pass
            // still shows its data.
            PopulateFromLoad(dto);

            if (dto.IsReferenceClosed)
            {
                _referenceClosed = true;
                StatusMessage = ClosedReferenceMessage(dto.OperationMode);
                IsStatusError = true;
                _notification.ShowError(StatusMessage);
                return;
            }

            // The flag is reset on every load that passes the closed check, so a previous closed
            // pass does not block this one.
            _referenceClosed = false;

            // Second-visit guard — see RefuseSecondWeighInAsync.
            if (await RefuseSecondWeighInAsync(dto))
            {
                return;
            }

            // OUT completes a pass that already has its IN time.
            if (WeighStage == SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums.WeighStage.WbOut && dto.WeighInAt is null)
            {
                StatusMessage = dto.EntryPassCode + " has not been weighed in yet — switch to WB IN";
                IsStatusError = true;
                _notification.ShowError("This entry pass has no WB IN yet, so there is no first weight to weigh out against. Switch to WB IN to take it.");
                return;
            }

            // A weighing is completed only at a gate of its own checkpoint.
            if (await RefuseWrongGateAsync(dto))
            {
                return;
            }

            // The enabled state is refreshed first because StartStabilitySensorAsync skips the
            // sensor when it is disabled.
            await RefreshSensorEnabledAsync();
            if (!await StartStabilitySensorAsync())
            {
                // The form is cleared so nothing from a load without a running sensor can be
                // captured against.
                ClearForm(true);
                StatusMessage = "Stability sensor did not start. Check it, then tap the entry pass again.";
                IsStatusError = true;
                _notification.ShowError(StatusMessage);
                return;
            }

            if (!string.IsNullOrWhiteSpace(dto.AllocationWarning))
            {
                StatusMessage = dto.AllocationWarning;
                _notification.ShowWarning(dto.AllocationWarning);
            }
            else
            {
                StatusMessage = "Entry pass loaded: " + EntryPassCode;
            }
            IsStatusError = false;

            RecordActivity(ActivityKind.Tap,
                _passCameFromScanner
                    ? $"Entry pass {EntryPassCode} scanned."
                    : $"Entry pass {EntryPassCode} entered by hand.");

            PrefetchTareHistory();

            // This call is not awaited. LoadDetailsAsync catches its own failures and drops a
            // reply whose code no longer matches the form, so a late reply for an earlier pass
            // cannot overwrite a newer one.
            _ = LoadDetailsAsync(EntryPassCode);
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            IsStatusError = true;
            _notification.ShowError(ex.Message);
        }
        finally
        {
            _passCameFromScanner = false;
            IsLoading = false;
            Interlocked.Exchange(ref _loadInFlight, 0);
        }
    }

    /// <summary>
    /// Puts one framed entry on the operations trail — who, on which bridge, for
    /// which plan/plate/weighing, when. The bridge/operator/warehouse come from
    /// the session so every VM records them identically.
    /// </summary>
private void RecordActivity(
    ActivityKind kind,
    string detail,
    string? supervisor = null,
    decimal? weightKg = null,
    string? supervisorUserId = null,
    string? note = null)
{
    // Identifying fields fall back to empty strings. Supervisor fields and the note become null
    // when blank, and the note is trimmed.
    _activity.Record(new ActivityEvent
    {
        Kind = kind,
        BridgeId = BridgeId,
        BridgeName = BridgeName ?? string.Empty,
        WarehouseCode = _session.WarehouseCode ?? string.Empty,
        Operator = _session.OperatorName ?? string.Empty,
        Supervisor = string.IsNullOrWhiteSpace(supervisor) ? null : supervisor,
        SupervisorUserId = string.IsNullOrWhiteSpace(supervisorUserId) ? null : supervisorUserId,
        EntryPassCode = EntryPassCode ?? string.Empty,
        Plate = TruckContainerNo ?? string.Empty,
        WeighingNumber = WeighingNumber ?? string.Empty,
        WeightKg = weightKg,
        Detail = detail,
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
    });
}

    private async Task LoadDetailsAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code)) return;

        IsLoadingDetails = true;
        try
        {
            var details = await _api.LoadEntryPassDetailsAsync(new WeighInLoadDetailsRequest
            {
                EntryPassCode = code,
                NeedsLoyaltyQr = _printerRouter.PrintsLoyaltyQrAnywhere,
            });
            // The match is case-insensitive. A null reply is ignored rather than clearing the
            // form.
            if (details is null ||
                !string.Equals(details.EntryPassCode, EntryPassCode, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplyDetails(details);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Plan details could not be loaded ({ex.Message}).";
            IsStatusError = true;
            _notification.ShowWarning(StatusMessage);
        }
        finally
        {
            IsLoadingDetails = false;
        }
    }

    /// <summary>
    /// Populates plan-derived display fields, RefDoc rows, and packaging options from a load/details DTO.
    /// Operator-only prefills stay on the primary <c>/load</c> path — this does not re-assign operator
    /// details, weights, shift, or verification state on the details stage.
    /// </summary>
    private void ApplyDetails(EntryPassLoadDetailsDto details)
    {
        // Vessel and Project are always overwritten, with null becoming empty, unlike the document
        // references below.
        Vessel = details.Vessel ?? string.Empty;
        Project = details.Project ?? string.Empty;

        // Document references are only overwritten when the details carry a value.
        if (!string.IsNullOrWhiteSpace(details.SjExternal))
        {
            SjExternal = details.SjExternal;
        }
        if (!string.IsNullOrWhiteSpace(details.DocNo))
        {
            _docNo = details.DocNo;
        }
        if (!string.IsNullOrWhiteSpace(details.DeliveryNo))
        {
            _deliveryNo = details.DeliveryNo;
        }
        if (!string.IsNullOrWhiteSpace(details.SalesOrderNo))
        {
            _salesOrderNo = details.SalesOrderNo;
        }
        if (!string.IsNullOrWhiteSpace(details.ConsigneeDestination))
        {
            _consigneeDestination = details.ConsigneeDestination;
        }
        if (!string.IsNullOrWhiteSpace(details.ShipTo))
        {
            ShipTo = details.ShipTo;
        }

        _loyaltyQrEligible = details.LoyaltyQrEligible;

        RefDocItems.Clear();
        foreach (var item in details.RefDocItems ?? new List<EntryPassRefDocItemDto>())
        {
            // IsSelected and TakeQty are set in the initializer, before the row is subscribed. The
            // server's selection therefore skips the export single-selection rule and the zeroing
            // on untick.
            TrackRefDocRow(new RefDocItemViewModel
            {
                RefDocNo = item.ReferenceDoc,
                StorageCode = item.StorageCode ?? string.Empty,
                RemainingQty = item.RemainingQuantity ?? 0,
                TakeQty = item.TakenQuantity ?? 0,
                TotalBags = 0,
                IsSelected = item.IsSelected,
            });
        }
        RecalcRefDocShares();
        ApplyStorageFromRefDocs();

        // Packaging options hang off the first plan line.
        var firstLine = details.RefDocItems?.FirstOrDefault();
        LoadPackagingOptionsAsync(firstLine?.UomId, firstLine?.UomName);

        // Server-side workflow lock: this plan's references are already closed.
        // Surface it the same way the load path does, and let save/submit refuse.
        if (details.IsReferenceClosed)
        {
            _referenceClosed = true;
            // With no known operation mode, the enum's default value picks the message.
            StatusMessage = ClosedReferenceMessage(OperationMode.GetValueOrDefault());
            IsStatusError = true;
            _notification.ShowError(StatusMessage);
            return;
        }

        // Soft notice: an allocation mismatch didn't block this load but
        // the operator should know.
        if (!string.IsNullOrWhiteSpace(details.AllocationWarning))
        {
            StatusMessage = details.AllocationWarning;
            IsStatusError = false;
            _notification.ShowWarning(details.AllocationWarning);
        }
    }

    // ─── Capture weight / Plate commands ─────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanCaptureWeight))]
    private async Task CaptureWeightAsync()
    {
        // A camera bridge reads the plate together with this weighing.
        if (IsPlateActive)
        {
            // The plate read is started without waiting and runs even when the weight capture
            // below is refused.
            _ = CapturePlateAsync();
        }

        if (_releasingAllowOut)
        {
            _notification.ShowWarning("Allow Out: this truck is submitted on its Temporary weight — the scale is not captured.");
            return;
        }

        // Centered guard: re-read the live state at the click — the cached flag
        // can be stale.
        if (IsSensorEnabled && _lineSensor.IsAvailable && !await IsTruckCenteredNowAsync())
        {
            _notification.ShowWarning("Truck not centered on platform");
            return;
        }
        if (!ScaleStable)
        {
            _notification.ShowWarning("Scale not stable, please wait");
            return;
        }

        // A 0 kg "capture" is never a weighing.
        if (LiveWeightKg <= 0)
        {
            _notification.ShowWarning("The scale reads 0 kg — there is nothing on the platform to capture.");
            return;
        }

        // A new capture replaces the earlier weight for that mode.
        if (WeighingMode == WeighingMode.EmptyWeight)
        {
            EmptyWeightKg = LiveWeightKg;
            EmptyWeightAt = DateTime.UtcNow;
        }
        else
        {
            FullWeightKg = LiveWeightKg;
            FullWeightAt = DateTime.UtcNow;
        }
    }

    private bool CanCaptureWeight() => HasActivePlan;

    /// <summary>
    /// Fresh centered answer for a deliberate capture — the cached flag alone can
    /// trail the real state. The manual check is bounded to 3s so a hung sensor
    /// cannot strand the operator behind the Capture click.
    /// </summary>
    private async Task<bool> IsTruckCenteredNowAsync()
    {
        // Only a cached "not centered" pays for a sensor round trip.
        if (_lineSensor.IsTruckCentered) return true;
        if (!_lineSensor.SupportsManualCheck) return false;

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            return await _lineSensor.CheckCenteredAsync(timeout.Token);
        }
        catch
        {
            // A timeout after 3 seconds arrives here as a cancellation exception and also counts
            // as not centered.
            return false; // a dead or silent sensor counts as not centered
        }
    }

    /// <summary>
    /// Arms the onboard stability sensor at the start of a weighing. A start failure
    /// stops the scan attempt before any weighing evidence can be recorded.
    /// </summary>
    private async Task<bool> StartStabilitySensorAsync()
    {
        // With no sensor, a non-weighing gate or the sensor disabled, the result is true, so the
        // load is not blocked.
        if (_stabilitySensor is null || _gateArea != GateArea.Weighing || !IsSensorEnabled)
        {
            return true;
        }

        // A pending reset completes before the start, so the reset cannot undo the start.
        await _sensorReset;
        try
        {
            return await _stabilitySensor.StartAsync();
        }
        catch (Exception ex)
        {
            _notification.ShowError("Stability sensor could not be started: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// End-of-weighing stop. A start that never happened is a no-op.
    /// </summary>
    private async Task StopStabilitySensorAsync()
    {
        // A sensor that is not running has nothing to stop, so no warning is shown.
        if (_stabilitySensor is null || !_stabilitySensor.IsRunning)
        {
            return;
        }

        try
        {
            if (!await _stabilitySensor.StopAsync())
            {
                _notification.ShowWarning("Stability sensor did not confirm the stop.");
            }
        }
        catch (Exception ex)
        {
            _notification.ShowWarning("Stability sensor could not be stopped: " + ex.Message);
        }
    }

    /// <summary>
    /// Resets the stability sensor, warning when a running sensor does not confirm
    /// the stop.
    /// </summary>
    private async Task ResetStabilitySensorAsync()
    {
        if (_stabilitySensor is null || _gateArea != GateArea.Weighing || !IsSensorEnabled)
        {
            return;
        }

        // IsRunning is read before the reset changes it. Warnings are raised only when the sensor
        // was actually running.
        bool wasRunning = _stabilitySensor.IsRunning;
        try
        {
            bool stopped = await _stabilitySensor.ResetAsync();
            if (!stopped && wasRunning)
            {
                _notification.ShowWarning("Stability sensor did not confirm the stop.");
            }
        }
        catch (Exception ex)
        {
            if (wasRunning)
            {
                _notification.ShowWarning("Stability sensor could not be stopped: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Deliberate re-check of the alignment sensor; the sensor pushes the updated
    /// centered state.
    /// </summary>
    [RelayCommand]
    private async Task CheckAlignmentAsync()
    {
        try
        {
            await _lineSensor.CheckCenteredAsync();
        }
        catch (Exception ex)
        {
            _notification.ShowWarning("Alignment check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Deliberate plate capture; the work is done by <see cref="CapturePlateAsync"/>.
    /// </summary>
    [RelayCommand]
    private Task ReadPlate() => CapturePlateAsync();

    private async Task CapturePlateAsync()
    {
        // Returning while busy stops a weight capture and a manual read from running two reads at
        // once.
        if (!_plateConfig.Enabled || IsPlateBusy) return;
        if (string.IsNullOrWhiteSpace(_plateConfig.SnapshotUrl))
        {
            PlateStatus = "No camera URL configured for this bridge.";
            return;
        }

        // On a blocking gate the re-reads are limited; once the budget is used up a
        // supervisor has to resolve the plate.
        bool blocking = _plateConfig.FailSafe == PlateFailSafe.BlockWhenNotMatched;
        // A MaxRetry of 0 or less still allows one read.
        int budget = Math.Max(1, _plateConfig.MaxRetry);
        int used = PlateAttemptsUsed;
        // For example, with a budget of 3 and 3 attempts used, the camera is skipped and a
        // supervisor resolves the plate.
        if (blocking && used >= budget)
        {
            PlateStatus = $"Plate re-read limit reached ({used}/{budget}) — supervisor sign-in required.";
            await ResolveWithSupervisorAsync(budget, used);
            return;
        }

        IsPlateBusy = true;
        PlateStatus = "Capturing…";
        RecognizedPlate = string.Empty;
        PlateVerdict = string.Empty;
        // The label shows the attempt about to be made. With 1 of 3 used, it reads "(attempt
        // 2/3)".
        string label = blocking ? $" (attempt {used + 1}/{budget})" : string.Empty;

        try
        {
            _uiThread.Post(() => PlateStatus = $"Capturing…{label}");
            var captured = await PlateCameraProbe.CaptureAsync(
                _plateConfig.SnapshotUrl, _plateConfig.TimeoutMs);
            if (!captured.Ok || captured.Image is not { Length: > 0 })
            {
                _uiThread.Post(() => PlateStatus = captured.Message);
                return;
            }

            _uiThread.Post(() =>
            {
                PlatePhoto = captured.Image;
                PlateStatus = $"Reading plate…{label}";
            });

            var reco = await _api.RecognizePlateAsync(new PlateRecognitionRequest
            {
                ImageBase64 = Convert.ToBase64String(captured.Image),
                SnapshotUrl = _plateConfig.SnapshotUrl,
                ExpectedPlate = TruckContainerNo,
                MinConfidence = _plateConfig.MinConfidencePct / 100d,
            });

            // Advance the counter only on a round-tripped result — a blocking
            // capture failure above leaves the budget untouched for a re-read.
            int attempts = blocking
                ? _plateAttempts.Increment(PlateAttemptKey)
                : used + 1;
            string suffix = blocking ? $" ({attempts}/{budget})" : string.Empty;

            _uiThread.Post(() =>
            {
                RecognizedPlate = reco.Plate;
                PlateVerdict = reco.Verdict;
                PlateStatus = reco.Message + suffix;
            });
        }
        catch (Exception ex)
        {
            _uiThread.Post(() => PlateStatus = "Plate read failed: " + ex.Message);
        }
        finally
        {
            // Busy is cleared on every path, including the early return after a failed capture.
            _uiThread.Post(() => IsPlateBusy = false);
        }
    }

}
