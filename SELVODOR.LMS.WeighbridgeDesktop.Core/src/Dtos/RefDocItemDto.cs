// Referensdokument för hamndokument-inmatning (PG3 BL / BA / Entry Pass / A.P. No).

namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>
/// Rad från query_ref_docs_for_edi — återanvänds av PG2 EDI-endpoints (hamndokument-inmatning).
/// </summary>
public sealed class RefDocItemDto
{
    /// <summary>
    /// Init-only values with empty-string and zero defaults; a row missing fields still binds
    /// without nulls in RefDocNo.
    /// </summary>
    public string  RefDocNo      { get; init; } = string.Empty;
    public decimal RemainingQty  { get; init; }
    public decimal TakeQty       { get; init; }
    /// <summary>
    /// Bag count is whole-number, unlike the decimal quantities.
    /// </summary>
    public int     TotalBags     { get; init; }
}
