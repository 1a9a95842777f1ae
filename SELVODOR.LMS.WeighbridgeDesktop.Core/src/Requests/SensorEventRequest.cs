namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// F2 — single CCTV/APR/RFID edge event from a field sensor.
/// Posted to <c>POST /gate-posts/{postId}/sensor-events</c>. Server fans this
/// out (today: log only) and, when <see cref="IsViolation"/> is true, persists
/// a <c>GateViolation</c> row + raises an SLA alert.
/// </summary>
public sealed class SensorEventRequest
{
    /// <summary>
    /// Timestamp and IsStable are nullable, so a sensor that reports neither can still post an
    /// event. IsViolation decides whether a violation is recorded.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public DateTime? Timestamp { get; init; }
    public bool? IsStable { get; init; }
    public bool IsViolation { get; init; }
    public string? Reason { get; init; }
    public string? WarehouseCode { get; init; }
}
