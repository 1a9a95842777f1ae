namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// 2026-06-25 v1.8.162 — Offline Manual Weigh tanpa pertanyaan eksternal.
/// Diselaraskan dengan <see cref="ManualWeighRequest"/> (DocumentType, CargoOwner, ProductName,
/// Project, VesselName, Remarks) sehingga operator bisa input full master-data dari layar
/// Manual Push tanpa kehilangan konteks ke server. Kolom backend baru
/// (<c>ManualDocumentType</c>, <c>ProductName</c>, <c>ManualProject</c>, <c>ManualVesselName</c>)
/// dipersist di service di sisi server.
/// </summary>
public sealed class OfflineManualWeighRequest
{
    /// <summary>
    /// Only the truck number is non-nullable. Every master-data field may be null here, unlike
    /// ManualWeighRequest, which uses empty strings.
    /// </summary>
    public string TruckNumber { get; init; } = string.Empty;
    public string? DocumentNumber { get; init; }

    /// <summary>Jenis dokumen — 'DO' | 'PLB' | 'EXPORT' (sama dgn ManualWeighRequest.DocumentType).</summary>
    public string? DocumentType { get; init; }

    public string? CargoOwnerName { get; init; }
    public string? CargoOwnerCode { get; init; }
    public string? ProductName { get; init; }
    public string? ProductCode { get; init; }
    public string? Project { get; init; }
    public string? VesselName { get; init; }
    public string? Remarks { get; init; }
    /// <summary>Kode gudang eksplisit dari dropdown form (mis. "GD-001"). Null/empty → fallback resolver dari stream.EntryPassCodePrefix.</summary>
    public string? WarehouseCode { get; init; }

    /// <summary>
    /// The offline flow names the bridge by integer id rather than by a line Guid.
    /// </summary>
    public int BridgeId { get; init; }

    /// <summary>
    /// Same rule as the manual request: a zero weight with a null time means that side is still
    /// missing.
    /// </summary>
    public decimal EmptyWeight { get; init; }
    public DateTime? EmptyWeightAt { get; init; }
    public decimal FullWeight { get; init; }
    public DateTime? FullWeightAt { get; init; }
}
