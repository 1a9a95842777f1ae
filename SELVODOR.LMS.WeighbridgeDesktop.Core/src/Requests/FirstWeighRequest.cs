using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// 2026-06-19 v1.8.158 — terima dua bentuk input:
/// <list type="bullet">
///   <item>Entry pass lokal: isi <see cref="EntryPassCode"/>.</item>
///   <item>DETACH truck-only (no dokumen):
///     isi <see cref="OperationMode"/> = <c>TruckContainerIn</c> atau
///     <c>TruckContainerOut</c> + <see cref="TruckContainerNo"/> +
///     opsional <c>Warehouse</c>/<c>Location</c>.
///     Server SELALU bikin entry-pass lokal — no online lookup.</item>
/// </list>
/// </summary>
public sealed class FirstWeighRequest
{
    /// <summary>
    /// Empty is allowed only in the detach truck-only form described above. In every other form it
    /// must carry the entry pass code.
    /// </summary>
    public string EntryPassCode { get; init; } = string.Empty;
    public decimal Weight { get; init; }
    public DateTime WeightCapturedAt { get; init; }
    /// <summary>
    /// Null when the caller does not pin the weighing to a specific lane.
    /// </summary>
    public Guid? WeighbridgeLineId { get; init; }

    /// <summary>
    /// This value picks between the two input forms. The truck-only fields below are read only when
    /// it is TruckContainerIn or TruckContainerOut.
    /// </summary>
    public OperationMode OperationMode { get; init; }

    /// <summary>No truck/container untuk DETACH truck-only flow. Hanya dipakai saat <see cref="OperationMode"/> = TruckContainerIn / TruckContainerOut dan <see cref="EntryPassCode"/> kosong.</summary>
    public string TruckContainerNo { get; init; } = string.Empty;

    /// <summary>Optional — hanya dipakai untuk DETACH truck-only flow.</summary>
    public string Warehouse { get; init; } = string.Empty;

    /// <summary>Optional — hanya dipakai untuk DETACH truck-only flow.</summary>
    public string Location { get; init; } = string.Empty;

    /// <summary>2026-09-25 v1.8.189: WeighingNumber digenerate kiosk per lajur, dikirim ke server. Kosong hanya untuk DETACH (server bisa bikin sendiri).</summary>
    public string WeighingNumber { get; init; } = string.Empty;
}
