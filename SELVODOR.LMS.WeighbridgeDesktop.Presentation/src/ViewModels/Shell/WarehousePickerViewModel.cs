/*
 * Drives the warehouse choice after sign-in. LoadAsync fetches the user's details for the
 * session's user id. It flattens every business unit's warehouses into the bound list and
 * preselects the only one when exactly one exists. Confirm writes the chosen warehouse to the
 * session and then raises WarehouseConfirmed. The hosting window supplies both callbacks to move
 * between its panels.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Api.Identity;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Session;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Shell;

/// <summary>
/// The warehouse picker shown in the login window after sign-in: the signed-in user's
/// warehouses, one of which becomes the session's warehouse.
/// </summary>
public sealed partial class WarehousePickerViewModel : ObservableObject
{
    private readonly IIdentityApiClient _identityApi;
    private readonly ISessionStore _session;

    /// <summary>Raised after a warehouse has been set on the session.</summary>
    public Action? WarehouseConfirmed { get; set; }

    /// <summary>Asks the window to return to the sign-in panel.</summary>
    public Action? BackRequested { get; set; }

    public ObservableCollection<WarehouseOption> Warehouses { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWarehouseCommand))]
    private WarehouseOption? _selectedWarehouse;

    [ObservableProperty] private bool _isLoadingWarehouses;
    [ObservableProperty] private string _warehouseErrorMessage = string.Empty;

    public WarehousePickerViewModel(IIdentityApiClient identityApi, ISessionStore session)
    {
        _identityApi = identityApi;
        _session = session;
    }

    /// <summary>Loads the warehouses of every business unit the user is mapped to.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Resetting first makes a reload start from an empty list with no selection. Clearing
        // SelectedWarehouse also disables Confirm through the CanExecute notification.
        IsLoadingWarehouses = true;
        WarehouseErrorMessage = string.Empty;
        Warehouses.Clear();
        SelectedWarehouse = null;
        try
        {
            var user = await _identityApi.GetUserDetailAsync(_session.UserId, ct);
            // Warehouses are de-duplicated by code, ignoring case, and the first business unit met
            // supplies the subtitle. For example, "wh01" under two units gives one card labelled
            // with the first unit.
            foreach (var unit in user.BusinessUnitMappings)
                foreach (var w in unit.Warehouses)
                    if (Warehouses.All(x => !string.Equals(x.Code, w.WarehouseCode, StringComparison.OrdinalIgnoreCase)))
                        Warehouses.Add(new WarehouseOption(w.WarehouseCode, w.WarehouseName, unit.BusinessUnitName));

            // A single warehouse is preselected so the user can confirm without picking. With
            // none, an error shows and Confirm stays disabled.
            if (Warehouses.Count == 0)
                WarehouseErrorMessage = "No warehouse is assigned to this user. Ask an administrator to map one.";
            else if (Warehouses.Count == 1)
                SelectedWarehouse = Warehouses[0];
        }
        catch (Exception ex)
        {
            // Any exception becomes this message instead of propagating, including cancellation
            // through ct.
            WarehouseErrorMessage = "Couldn't load your warehouses: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure alike, so the loading indicator never stays on.
            IsLoadingWarehouses = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirmWarehouse))]
    private void ConfirmWarehouse()
    {
        // Guards against a direct call that bypasses CanExecute. The session is updated before the
        // callback runs, so its handler sees the new warehouse.
        if (SelectedWarehouse is not { } choice) return;
        _session.SetWarehouse(choice.Code, choice.Name);
        WarehouseConfirmed?.Invoke();
    }

    private bool CanConfirmWarehouse() => SelectedWarehouse is not null;

    [RelayCommand]
    private void BackToLogin() => BackRequested?.Invoke();
}

/// <summary>One warehouse card in the picker.</summary>
public sealed record WarehouseOption(string Code, string Name, string BusinessUnitName)
{
    /// <summary>
    /// A blank name falls back to the code. For example, ("WH01", "", "North") gives the
    /// DisplayName "WH01" and the Subtitle "WH01 · North".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Code : Name;
    public string Subtitle => string.IsNullOrWhiteSpace(BusinessUnitName) ? Code : $"{Code} · {BusinessUnitName}";
}
