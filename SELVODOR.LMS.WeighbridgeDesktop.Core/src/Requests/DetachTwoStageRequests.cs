using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// Phase 1 of the two-stage detach, the first weighing with the container still on the truck. The
/// reference documents picked for the container travel with this request.
/// </summary>
public sealed class DetachPhase1WeighInRequest
{
    /// <summary>2026-09-25 v1.8.189: NOSJ — 17 digit (Kode Hari) + nomor harian. Kosong hanya bila server bisa bikin baru (rare di DETACH).</summary>
    public string EntryPassCode { get; init; } = string.Empty;

    public int BridgeId { get; init; }

    public string? DriverName { get; init; }

    public string ContainerNo { get; init; } = string.Empty;

    public string TruckPlateNumber { get; init; } = string.Empty;

    public Guid? WeighbridgeLineId { get; init; }

    /// <summary>
    /// Weight comes in as decimal so the reading keeps its scale digits, and WeightCapturedAt
    /// records when that reading was taken.
    /// </summary>
    public decimal Weight { get; init; }

    public DateTime WeightCapturedAt { get; init; }

    /// <summary>Referensi DO/SPB/PLB yang dipilih CS di kiosk Detach Pickup Phase 1 (v1.8.187).</summary>
    public List<RefDocItemDto> References { get; init; } = new();

    public string? Remarks { get; init; }
}

/// <summary>
/// Closes a Phase 1 weighing, identified only by WeighingId. The plate may be left null here,
/// unlike at weigh-in.
/// </summary>
public sealed class DetachPhase1WeighOutRequest
{
    public Guid WeighingId { get; init; }

    public string? TruckPlateNumber { get; init; }

    public decimal Weight { get; init; }

    public DateTime WeightCapturedAt { get; init; }
}

/// <summary>
/// Phase 2 weigh-in carries no container number and no entry pass code. It is tied to the truck
/// through plate, bridge and weight alone.
/// </summary>
public sealed class DetachPhase2WeighInRequest
{
    /// <summary>Optional — scan kontainer + lift; server boleh generate PH2 untuk gross-order fallback.</summary>
    public string TruckPlateNumber { get; init; } = string.Empty;

    public string? DriverName { get; init; }

    public int BridgeId { get; init; }

    public decimal Weight { get; init; }

    public DateTime WeightCapturedAt { get; init; }

    public string? Remarks { get; init; }
}

/// <summary>DETACH Phase 2 TARE (head kosong setelah cabut kontainer).</summary>
public sealed class DetachPhase2WeighOutRequest
{
    /// <summary>2026-09-19 v1.8.185 — scan ulang kontainer shift ini oleh CS. Server cocokkan dengan PH2 target supaya truk lain di gate yang sama tidak tertimbang salah.</summary>
    public string ContainerNo { get; init; } = string.Empty;

    /// <summary>
    /// Names the Phase 2 tare log this empty-head weight completes. The scanned ContainerNo is sent
    /// beside it and checked against that log.
    /// </summary>
    public Guid ContainerTareLogId { get; init; }

    public decimal Weight { get; init; }

    public DateTime WeightCapturedAt { get; init; }

    /// <summary>Optional — segel pengganti saat PH2 TARE untuk kontainer berat (mis. seal container importir).</summary>
    public string? SealNumber { get; init; }

    public string? Remarks { get; init; }

    /// <summary>
    /// Nullable: a caller that does not know its lane may leave this unset.
    /// </summary>
    public Guid? WeighbridgeLineId { get; init; }
}
