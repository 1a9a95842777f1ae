using System;
using System.Collections.Generic;
using System.Linq;

// Snabb sökrad för pickers — öppet tillgänglig dokumentet.

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Dokument gemensamt för <c>service_documents</c> (BOL/DO/D2) och
/// <c>reference_inbound_deliveries</c> (PO). De har alla olika kolumnnamn i DB men
/// exponerar dessa fält via view <c>v_service_documents_available</c> i PG4.
/// </summary>
public sealed class ServiceDocumentOptionDto
{
    public Guid         Id                 { get; init; }
    public string       ReferenceCode      { get; init; } = string.Empty;
    public string       ReferenceType      { get; init; } = string.Empty; // BOL, DO, D2, PO
    public string?      DocType            { get; init; } // PURCHASE_IN, SALES_OUT, EXPORT, IMPORT, ...
    public string?      VendorCode         { get; init; }
    public string?      VendorName         { get; init; }
    public string?      SourceCargoCode    { get; init; }
    public string?      SourceCargoName    { get; init; }
    public string?      BusinessUnitCode   { get; init; }
    public string?      Project            { get; init; }
    public string?      ProductCode        { get; init; }
    public string?      ProductName        { get; init; }
    public string?      Uom                { get; init; }
    public decimal      TotalQuantity      { get; init; }
    public decimal      TakenQuantity      { get; init; }
    public decimal      RemainingQuantity  { get; init; }
    public DateTime?    DocDate            { get; init; }

    /// <summary>
    /// Dokumentets item-rader (PG4 <c>*_items</c>). Tom för PO (PO har inga item-rader och
    /// använder remaining-tracking i kolumnen istället).
    /// </summary>
    public List<ServiceDocumentOptionItemDto> Items { get; init; } = new();

    /// <summary>
    /// Convenience: visa produktnamnet från dokumentets header ELLER item-raderna,
    /// beroende på vilket som är satt. Eftersom dagens PG-data har header-nivå produkt
    /// för de flesta rader (Items är tomma i praktiken idag).
    /// </summary>
    public string Display
    {
        get
        {
            // Item names win over the header product whenever any item exists; items with neither
            // name nor code are dropped, so a list of blank items yields an empty product part.
            var prod = Items.Count > 0
                ? string.Join(" / ", Items.Select(i => i.ProductName ?? i.ProductCode).Where(p => !string.IsNullOrWhiteSpace(p)))
                : (ProductName ?? ProductCode);
            // Blank parts are skipped so no dangling separators appear, e.g. only ReferenceCode
            // "X1" and VendorName "Acme" give "X1 — Acme".
            var parts = new[] { prod, ReferenceCode, VendorName }
                .Where(p => !string.IsNullOrWhiteSpace(p));
            return string.Join(" — ", parts);
        }
    }

    /// <summary>
    /// The unit is fixed to KG here regardless of Uom, unlike the item row; N0 rounds to whole
    /// numbers with group separators, e.g. 1234.6 of 5000 shows "1,235 of 5,000 KG left" in an
    /// en-US culture.
    /// </summary>
    public string RemainingDisplay => $"{RemainingQuantity:N0} of {TotalQuantity:N0} KG left";
}

/// <summary>
/// Item-rad i ett dokument (PG4 <c>*_items</c>). Tom i praktiken idag — data ligger i
/// dokumentets header. Behålls för framtida splits/multi-product-validering.
/// </summary>
public sealed class ServiceDocumentOptionItemDto
{
    public Guid    Id                { get; init; }
    public int     LineNumber        { get; init; }
    public string? Project           { get; init; }
    public string? ProductCode       { get; init; }
    public string? ProductName       { get; init; }
    public string? Uom               { get; init; }
    public string? VesselName        { get; init; }
    public decimal TotalQuantity     { get; init; }
    public decimal TakenQuantity     { get; init; }
    public decimal RemainingQuantity { get; init; }

    /// <summary>
    /// With a blank name only the code is shown, and null code gives an empty string rather than
    /// null.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(ProductName)
        ? $"{ProductCode} — {ProductName}"
        : ProductCode ?? string.Empty;

    /// <summary>
    /// A null Uom leaves a double space before "left".
    /// </summary>
    public string RemainingDisplay => $"{RemainingQuantity:N0} of {TotalQuantity:N0} {Uom} left";
}

/// <summary>
/// Lagerbins / silos / tanks. Hämtas via
/// <c>inventory_bin_service.get_bins_for_picker</c>.
/// </summary>
public sealed class StorageOptionDto
{
    public string Code             { get; init; } = string.Empty;
    public string Name             { get; init; } = string.Empty;
    public bool   SpecificForItem  { get; init; }
    public bool   AllowMultiBl     { get; init; }
    /// <summary>
    /// Defaults to true, so a payload without this field treats the bin as matching the product.
    /// </summary>
    public bool   MatchesProduct   { get; init; } = true;

    /// <summary>
    /// Falls back to the bare code when the name is blank, avoiding a trailing dash.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name)
        ? $"{Code} — {Name}"
        : Code;
}

/// <summary>Alternativa platsval under lossning i hamn.</summary>
public sealed class LoadingPointOptionDto
{
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Same code-with-name format as storage bins, so both pickers read alike.
    /// </summary>
    public string Display => !string.IsNullOrWhiteSpace(Name)
        ? $"{Code} — {Name}"
        : Code;
}
