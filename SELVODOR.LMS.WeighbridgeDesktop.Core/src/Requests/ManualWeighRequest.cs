using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// 2026-06-19 v1.8.159 — signature diperluas jadi lebih lengkap supaya operator
/// gampang mencatat full master-data metadata (jenis dokumen, cargo owner, produk,
/// project, vessel, remarks) tanpa harus edit hasil setelah proses selesai.
/// </summary>
public sealed class ManualWeighRequest
{
    /// <summary>
    /// The required text fields default to empty strings, so a missing value reaches the service as
    /// "" and not as null.
    /// </summary>
    public string TruckNumber { get; init; } = string.Empty;
    public string DocumentNumber { get; init; } = string.Empty;

    /// <summary>
    /// 'DO' | 'PLB' | 'EXPORT'. Validasi silang dgn <see cref="WeighingMode"/> dilakukan di service.
    /// 2026-06-26 v1.8.163 — widen dari FPM/SPB ke DO/PLB/EXPORT (sesuai DocumentTypeOptions).
    /// </summary>
    public string DocumentType { get; init; } = string.Empty;

    /// <summary>
    /// The service checks this mode against DocumentType, so the two must agree.
    /// </summary>
    public WeighingMode WeighingMode { get; init; }

    public string CargoOwnerName { get; init; } = string.Empty;
    public string CargoOwnerCode { get; init; } = string.Empty;
    public string ProductName { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;
    public string Project { get; init; } = string.Empty;
    public string VesselName { get; init; } = string.Empty;

    /// <summary>
    /// A zero weight means that side has not been weighed yet. Its timestamp stays null until it
    /// is.
    /// </summary>
    public decimal EmptyWeight { get; init; }
    public DateTime? EmptyWeightAt { get; init; }
    public decimal FullWeight { get; init; }
    public DateTime? FullWeightAt { get; init; }
    public string? Remarks { get; init; }
}
