using System;
using System.Linq;

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Phase pairing — pickbar lista av Phase 1 containers som kan kombineras
/// med nästa fordon (samma container, online, Phase 1 fortfarande öppen).
/// Spegel av <c>PairablePhase1ContainerDto</c> på portal-backenden.
/// </summary>
public sealed class PairablePhase1ContainerDto
{
    /// <summary>
    /// Identifies the open Phase 1 weighing a following vehicle is paired with.
    /// </summary>
    public Guid     Phase1WeighingId  { get; init; }
    public string   ContainerNo       { get; init; } = string.Empty;
    public string?  EntryPassCode     { get; init; }
    public string?  CargoOwner        { get; init; }
    public string?  ItemProduct       { get; init; }
    public string?  TruckPlate        { get; init; }
    public decimal  Phase1GrossKg     { get; init; }
    /// <summary>
    /// Gross and head tare from Phase 1 are carried so the pairing vehicle can be computed without
    /// refetching the first weighing.
    /// </summary>
    public decimal  Phase1HeadTareKg  { get; init; }
    public DateTime? Phase1GrossAt    { get; init; }

    /// <summary>
    /// Wide dot separator; blank entry pass or owner is skipped, e.g. only ContainerNo "C1" gives
    /// "C1".
    /// </summary>
    public string Display => string.Join("  ·  ",
        new[] { ContainerNo, EntryPassCode, CargoOwner }.Where(p => !string.IsNullOrWhiteSpace(p)));
}

/// <summary>
/// Spegel av <c>PlateRecognitionResultDto</c> på portal-backenden — ANPR-svar
/// på registreringsnumret i bild.
/// </summary>
public sealed class PlateRecognitionResultDto
{
    public string  Plate        { get; init; } = string.Empty;
    /// <summary>
    /// Double rather than decimal, as the recognition score is approximate.
    /// </summary>
    public double  Confidence   { get; init; }
    public bool    IsValid      { get; init; }
    /// <summary>
    /// Verdict is free text; only the three listed values are expected.
    /// </summary>
    public string  Verdict      { get; init; } = string.Empty;  // "Accepted" | "ReviewRequired" | "ManualEntryRequired"
    public string? RawText      { get; init; }
    public string  Message      { get; init; } = string.Empty;
}

/// <summary>
/// Spegel av <c>CityOption</c> på portal-backenden (migration 000052) — valbar
/// ort för fraktmål mot en kundkatalog. Används som <c>cityId</c> på
/// <c>POST /api/v1/weighings/finalize</c>.
/// </summary>
public sealed class CityOptionDto
{
    public Guid   Id        { get; init; }
    public string CityCode  { get; init; } = string.Empty;
    public string CityName  { get; init; } = string.Empty;

    /// <summary>
    /// Uses a plain hyphen, unlike the dash in other pickers; a blank code shows only the name.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(CityCode)
        ? $"{CityCode} - {CityName}"
        : CityName;

    /// <summary>
    /// Overridden so controls that render items by ToString show the display text without a member
    /// path.
    /// </summary>
    public override string ToString() => Display;
}

/// <summary>
/// Spegel av <c>CustomerShippingAddressOption</c> på portal-backenden (migration
/// 000052) — registrerad leveransadress för en kund.
/// </summary>
public sealed class CustomerShippingAddressOptionDto
{
    public Guid    Id          { get; init; }
    public Guid    CustomerId  { get; init; }
    public string? CustomerName { get; init; }
    public string? Address     { get; init; }

    /// <summary>
    /// A null address renders as an empty picker entry rather than the type name.
    /// </summary>
    public override string ToString() => Address ?? string.Empty;
}
