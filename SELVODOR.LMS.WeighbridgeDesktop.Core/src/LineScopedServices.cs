using System.Threading.Tasks;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Stamps the active weighbridge line onto every notification as its source.
/// Keeping line context at the service layer means every weigh-flow view reports
/// the right line without each view having to thread the line through.
/// </summary>
public sealed class LineScopedNotificationService : INotificationService
{
    /// <summary>
    /// Every call is forwarded here. This wrapper only replaces the source argument.
    /// </summary>
    private readonly INotificationService _inner;
    private readonly string _lineName;

    public LineScopedNotificationService(INotificationService inner, string lineName)
    {
        _inner = inner;
        _lineName = lineName;
    }

    /// <summary>
    /// The lineName passed by a caller is always discarded in favour of the line name. The same
    /// holds for every method below.
    /// </summary>
    public void ShowSuccess(string message, string? lineName = null) =>
        _inner.ShowSuccess(message, _lineName);

    public void ShowError(string message, string? lineName = null) =>
        _inner.ShowError(message, _lineName);

    public void ShowWarning(string message, string? lineName = null) =>
        _inner.ShowWarning(message, _lineName);

    /// <summary>
    /// The title is passed through unchanged. Only the source is overridden.
    /// </summary>
    public bool ShowConfirm(string message, string title = "Confirm", string? lineName = null) =>
        _inner.ShowConfirm(message, title, _lineName);

    public Task<bool> ShowConfirmAsync(
        string message,
        string title = "Confirm",
        string confirmText = "OK",
        string cancelText = "Cancel",
        string? lineName = null) =>
        _inner.ShowConfirmAsync(message, title, confirmText, cancelText, _lineName);
}

/// <summary>
/// Stamps the active line scope onto every tare-approval audit entry, so an
/// approve/reject written through this service is attributed to the weighbridge
/// line without the calling view having to pass it.
/// </summary>
public sealed class LineScopedTareApprovalDialogService : ITareApprovalDialogService
{
    private readonly ITareApprovalDialogService _inner;
    private readonly string _lineName;

    public LineScopedTareApprovalDialogService(ITareApprovalDialogService inner, string lineName)
    {
        _inner = inner;
        _lineName = lineName;
    }

    /// <summary>
    /// Any lineName passed by the caller is ignored. The wrapper's own line always wins.
    /// </summary>
    public Task<TareApprovalResult> ShowAsync(TareToleranceCheck check, string plateNumber, string? lineName = null) =>
        _inner.ShowAsync(check, plateNumber, _lineName);
}

/// <summary>
/// Stamps the active line scope onto every plate-bypass audit entry, so an
/// accept/mismatch/reject written through this service is attributed to the
/// weighbridge line without the calling view having to pass it.
/// </summary>
public sealed class LineScopedPlateBypassDialogService : IPlateBypassDialogService
{
    private readonly IPlateBypassDialogService _inner;
    private readonly string _lineName;

    public LineScopedPlateBypassDialogService(IPlateBypassDialogService inner, string lineName)
    {
        _inner = inner;
        _lineName = lineName;
    }

    /// <summary>
    /// The requireSupervisor flag is passed through as given. Only the line is forced.
    /// </summary>
    public Task<PlateBypassResult> ShowAsync(string expectedPlate, string recognizedPlate, bool requireSupervisor = false, string? lineName = null) =>
        _inner.ShowAsync(expectedPlate, recognizedPlate, requireSupervisor, _lineName);
}

/// <summary>
/// Stamps the active line scope onto every supervisor-approval audit entry,
/// so an approval written through this service is attributed to the weighbridge line
/// without the calling view having to pass it.
/// </summary>
public sealed class LineScopedSupervisorApprovalDialogService : ISupervisorApprovalDialogService
{
    private readonly ISupervisorApprovalDialogService _inner;
    private readonly string _lineName;

    public LineScopedSupervisorApprovalDialogService(ISupervisorApprovalDialogService inner, string lineName)
    {
        _inner = inner;
        _lineName = lineName;
    }

    /// <summary>
    /// Only the line name is replaced. The request object is forwarded as it is.
    /// </summary>
    public Task<SupervisorApprovalResult> ShowAsync(SupervisorApprovalRequest request, string? lineName = null) =>
        _inner.ShowAsync(request, _lineName);
}

public sealed class PlateBypassResult
{
    public PlateBypassOutcome Outcome { get; init; }
    /// <summary>
    /// This holds the plate the operator typed in, if any. It is null when the outcome needs no
    /// typed plate.
    /// </summary>
    public string? ManualPlate { get; init; }

    /// <summary>Identifies who overrode on the credential box; carried to the weighing record.</summary>
    public string? SupervisorUser { get; init; }
    public string? SupervisorUserId { get; init; }
    public string? Note { get; init; }

    public static readonly PlateBypassResult Cancelled = new() { Outcome = PlateBypassOutcome.Cancelled };
}
