using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

public sealed partial class WeighmentViewModel
{
    partial void OnAmountChanged(decimal value)
    {
        // The Ref Doc shares are split by quantity, so re-split on every change.
        RecalcRefDocShares();
    }

    // Selecting a Ship To address prefills the editable Address box
    // (the operator can still override it).
    partial void OnSelectedAddressChanged(string? value)
    {
        // A blank selection leaves Address untouched, so clearing the picker keeps what the
        // operator typed.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        Address = value!;
    }

    // Turning Pro-Rate off clears the Temporary exception too — it only
    // makes sense while Pro-Rate is active.
    partial void OnIsProRateChanged(bool value)
    {
        if (!value)
        {
            IsTemporary = false;
        }
    }

    partial void OnPlatePhotoChanged(byte[]? value) =>
        OnPropertyChanged(nameof(HasPlatePhoto));

    partial void OnIsPlateBusyChanged(bool value) =>
        OnPropertyChanged(nameof(ShowPlatePlaceholder));

    partial void OnRecognizedPlateChanged(string? value)
    {
        OnPropertyChanged(nameof(HasRecognizedPlate));
        OnPropertyChanged(nameof(ShowPlatePlaceholder));
    }

    partial void OnPlateVerdictChanged(string? value)
    {
        OnPropertyChanged(nameof(PlateIsValid));
        OnPropertyChanged(nameof(PlateIsNotValid));
    }

    partial void OnOperationModeChanged(OperationMode? value)
    {
        OnPropertyChanged(nameof(IsPlateActive));
        AnnounceDetailLayout();
    }

    // A manually picked Weigh Stage lets the same tap be taken again.
    partial void OnWeighStageChanged(WeighStage? value)
    {
        // Only a manual stage change re-allows the same tap. Stages set from code leave it alone.
        if (IsWeighStageManual)
        {
            AllowSameTapAgain();
        }
    }

    /// <summary>
    /// Net is recomputed when either weight changes, so it never lags behind the other.
    /// </summary>
    partial void OnEmptyWeightKgChanged(decimal value) => RecalcNet();

    partial void OnFullWeightKgChanged(decimal value) => RecalcNet();

    partial void OnSelectedStorageChanged(StorageOptionDto? value)
    {
        // A null selection clears the name to empty rather than leaving the previous one.
        Storage = value?.Name ?? string.Empty;
        // The warning is set only for a chosen storage that doesn't match the product. A null
        // selection clears it, and a blank ItemProduct reads as "this product".
        StorageWarning = value is not null && !value.MatchesProduct
            ? value.Code + " is reserved for specific items and is not mapped to "
              + (string.IsNullOrWhiteSpace(ItemProduct) ? "this product" : ItemProduct) + "."
            : string.Empty;

        // The planned location is only preselected for the planned storage.
        string? plannedLocationCode = string.Equals(value?.Code, PreselectStorageCode, StringComparison.OrdinalIgnoreCase)
            ? Location_PlannedCode
            : null;
        // Not awaited, so the setter returns before the location options arrive. The planned
        // location is passed only when the storage code matches PreselectStorageCode, ignoring
        // case.
        _ = LoadLocationOptionsAsync(value?.Code, plannedLocationCode);
    }

    partial void OnSelectedLocationChanged(LoadingPointOptionDto? value)
    {
        Location = value?.Name ?? string.Empty;
    }

    partial void OnIsColumnsLayoutChanged(bool value)
    {
        OnPropertyChanged(nameof(OtpColumns));
        OnPropertyChanged(nameof(EntryPassSpan));
        AnnounceDetailLayout();
    }

    /// <summary>
    /// IsNullOrEmpty, not IsNullOrWhiteSpace, so a message of only spaces still counts as shown.
    /// </summary>
    partial void OnStatusMessageChanged(string value) =>
        HasStatusMessage = !string.IsNullOrEmpty(value);

    partial void OnWeighStageLabelChanged(string value) =>
        HasWeighStage = !string.IsNullOrEmpty(value);

}
