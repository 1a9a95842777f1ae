/*
 * Holds the weighment screen's observable state as toolkit-generated properties: plate
 * recognition, operation mode and stage, live scale readings, recorded weights, form fields and
 * the storage and location dropdowns. Change hooks connect that state to behaviour. They make the
 * commands each value gates re-query whether they can run. They copy the empty and full weights
 * into the portrait fields and then recalculate the net weight. They also copy the dropdown
 * selections into the plain Storage and Location text fields.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Results;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Interfaces.Weighment;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Commands.EntryGate;
using Microsoft.Extensions.DependencyInjection;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Weighment;

public sealed partial class WeighmentViewModel : ObservableObject
{
    // Plate recognition
    [ObservableProperty] private string? _plateStatus;
    [ObservableProperty] private bool _isPlateBusy;
    [ObservableProperty] private string? _recognizedPlate;
    [ObservableProperty] private string? _plateVerdict;

    partial void OnIsPlateBusyChanged(bool value) => PlateReadCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// A recognized plate gates both searches, so both commands re-query together.
    /// </summary>
    partial void OnRecognizedPlateChanged(string? value)
    {
        SearchSnapshotCommand.NotifyCanExecuteChanged();
        SearchHistoryCommand.NotifyCanExecuteChanged();
    }

    partial void OnPlateVerdictChanged(string? value) => PhotoCaptureCommand.NotifyCanExecuteChanged();

    // Weighing state
    [ObservableProperty] private OperationMode? _operationMode;
    [ObservableProperty] private WeighStage? _weighStage;

    partial void OnOperationModeChanged(OperationMode? value) => RefreshCommands();
    partial void OnWeighStageChanged(WeighStage? value) => RefreshCommands();

    /// <summary>
    /// Both the mode hook and the stage hook call this, because every weighing and save command
    /// here depends on both values. A new command gated on either value must be added here too.
    /// </summary>
    private void RefreshCommands()
    {
        TakeAndSaveWeightCommand.NotifyCanExecuteChanged();
        TakeEmptyWeightCommand.NotifyCanExecuteChanged();
        TakeFullWeightCommand.NotifyCanExecuteChanged();
        SaveEntryCommand.NotifyCanExecuteChanged();
    }

    // Live scale
    [ObservableProperty] private WeighingMode _weighingMode = WeighingMode.Manual;
    [ObservableProperty] private decimal _liveWeightKg;
    [ObservableProperty] private bool _scaleStable;

    // Weights
    [ObservableProperty] private decimal _emptyWeightKg;
    [ObservableProperty] private DateTime? _emptyWeightAt;
    [ObservableProperty] private decimal _fullWeightKg;
    [ObservableProperty] private DateTime? _fullWeightAt;
    [ObservableProperty] private decimal _netWeightKg;

    /// <summary>
    /// The portrait timestamp is read from EmptyWeightAt at the moment the weight changes. Callers
    /// must therefore set EmptyWeightAt before EmptyWeightKg, or the portrait keeps the previous
    /// timestamp. Assigning the same weight again does not raise this hook.
    /// </summary>
    partial void OnEmptyWeightKgChanged(decimal value)
    {
        PortraitEmptyWeightKg = value;
        PortraitEmptyWeightAt = EmptyWeightAt;
        RefreshNetWeight();
    }

    /// <summary>
    /// The same ordering rule applies: FullWeightAt must be set before FullWeightKg, and then the
    /// net weight is refreshed.
    /// </summary>
    partial void OnFullWeightKgChanged(decimal value)
    {
        PortraitFullWeightKg = value;
        PortraitFullWeightAt = FullWeightAt;
        RefreshNetWeight();
    }

    // Form fields
    [ObservableProperty] private string? _entryPassCode;
    [ObservableProperty] private string? _weighingNumber;
    [ObservableProperty] private string? _truckContainerNo;
    [ObservableProperty] private string? _sjExternal;
    [ObservableProperty] private DateTime? _weighingDate;
    [ObservableProperty] private string? _driverName;
    [ObservableProperty] private string? _tallyOfficer;
    [ObservableProperty] private string? _weighbridgeOfficer;
    [ObservableProperty] private string? _vessel;
    [ObservableProperty] private string? _project;
    [ObservableProperty] private string? _palka;
    [ObservableProperty] private string? _cargoOwner;
    [ObservableProperty] private string? _itemProduct;
    [ObservableProperty] private string? _transporter;
    [ObservableProperty] private string? _warehouse;
    [ObservableProperty] private string? _storage;
    [ObservableProperty] private string? _location;

    // Dropdowns
    [ObservableProperty] private StorageOptionDto? _selectedStorage;
    [ObservableProperty] private LoadingPointOptionDto? _selectedLocation;
    [ObservableProperty] private bool _isLoadingOptions;
    [ObservableProperty] private string? _storageWarning;

    /// <summary>
    /// Storage follows the selection and becomes null when the selection is cleared. Location is
    /// re-read from the current location selection, so it becomes null if no location is chosen.
    /// </summary>
    partial void OnSelectedStorageChanged(StorageOptionDto? value)
    {
        Storage = value?.Storage;
        Location = SelectedLocation?.Location;
    }

    partial void OnSelectedLocationChanged(LoadingPointOptionDto? value)
    {
        // Clearing the location selection also clears Location.
        Location = value?.Location;
    }
}
