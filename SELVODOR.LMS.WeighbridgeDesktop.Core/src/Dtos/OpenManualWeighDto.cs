namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Snapshot of a Manual Weigh draft returned by GET /weighins/manual/open. The
/// kiosk feeds it back into the input fields whenever the operator picks a row
/// from the "Belum Selesai" grid. Either weight may still be zero — the kiosk
/// uses that to decide which single field to focus.
/// 2026-06-24 v1.8.162 — tambah DocumentType/CargoOwnerCode/CargoOwnerName/ProductCode/
/// ProductName/Project/VesselName/Remarks supaya klik baris grid "Belum Selesai" memulihkan
/// SEMUA field form.
/// </summary>
public sealed class OpenManualWeighDto
{
    public Guid Id { get; init; }
    public string WeighingNumber { get; init; } = string.Empty;
    public string TruckNumber { get; init; } = string.Empty;
    public string? DocumentNumber { get; init; }
    public string? DocumentType { get; init; }
    public string? CargoOwnerCode { get; init; }
    public string? CargoOwnerName { get; init; }
    public string? ProductCode { get; init; }
    public string? ProductName { get; init; }
    public string? Project { get; init; }
    public string? VesselName { get; init; }
    public string? Remarks { get; init; }
    /// <summary>
    /// Zero means not yet weighed. For example, EmptyWeight 12000 with FullWeight 0 means only the
    /// full side still needs a reading.
    /// </summary>
    public decimal EmptyWeight { get; init; }
    public DateTime? EmptyWeightAt { get; init; }
    public decimal FullWeight { get; init; }
    public DateTime? FullWeightAt { get; init; }

    /// <summary>
    /// The check is &lt;= 0 so that a negative weight also counts as missing. When both are true,
    /// neither side has been weighed.
    /// </summary>
    public bool NeedsEmptyWeight => EmptyWeight <= 0m;
    public bool NeedsFullWeight => FullWeight <= 0m;
}
