using System;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Status för en vägningsgivare (sensor) kopplad till en vägningsstation.
/// Hämtas via <c>GET /sensor/status</c> och pollas i SecondScreenViewModel
/// för att visa en visuell indikator (stable / instable / inactive).
/// </summary>
public sealed class SensorStatusDto
{
    /// <summary>
    /// Settable rather than init-only, so a polled instance can be updated in place.
    /// </summary>
    public Guid     Id               { get; set; }
    public string   SensorId         { get; set; } = string.Empty;
    public string   WarehouseCode    { get; set; } = string.Empty;
    public string   WeighbridgeNo    { get; set; } = string.Empty;
    public string   WeighbridgeMode  { get; set; } = string.Empty;

    /// <summary>True om givaren är stabil (viktvärdet svajar inte).</summary>
    public bool     IsStable         { get; set; }

    /// <summary>True om givaren är aktiv/påslagen.</summary>
    public bool     IsEnable         { get; set; }

    /// <summary>Senaste gång givaren började läsa värden (kan vara null).</summary>
    public DateTime? LastStart       { get; set; }

    /// <summary>Senaste gång givaren slutade läsa värden (kan vara null).</summary>
    public DateTime? LastStop        { get; set; }

    /// <summary>True om givaren är stabil, eller aldrig har körts.</summary>
    public bool     IsStableOrNeverRun => IsStable || (LastStart == null && LastStop == null);
}
