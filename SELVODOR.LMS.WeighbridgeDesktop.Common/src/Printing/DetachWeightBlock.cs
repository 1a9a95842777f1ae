using System.Globalization;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// One labelled weight block on a detach slip. Each block carries its KG
/// value and the UTC moment it was captured at; <c>AtDisplay</c> converts
/// to the local offset for the printed line, matching the convention
/// <see cref="DetachSlipInfo"/> sets on its host fields (UTC = storage
/// convention, local = display convention).
///
/// <para>For a partially-completed document some fields are null —
/// <c>KgDisplay</c> and <c>AtDisplay</c> render the empty string in that
/// case.</para>
/// </summary>
public sealed class DetachWeightBlock
{
    /// <summary>
    /// A fixed Indonesian culture keeps grouping and month names the same whatever the machine's
    /// regional settings are.
    /// </summary>
    private static readonly CultureInfo Indonesian = CultureInfo.GetCultureInfo("id-ID");

    /// <summary>Row label as printed ("Kepala IN", "Container dan Cargo", "Kepala OUT", …).</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>Captured weight, KG. Null until the slot has been populated.</summary>
    public decimal? Kg { get; init; }

    /// <summary>UTC timestamp the weight was captured; null until populated.</summary>
    public DateTime? At { get; init; }

    /// <summary>
    /// When true, the print layout draws the block in bold. The
    /// Phase-2 Out slip emphasises the Cargo/Nett block as a
    /// visual cue that this is the resulting cargo weight; the other
    /// blocks render at the same weight.
    /// </summary>
    public bool Emphasised { get; init; }

    /// <summary>
    /// KG string with thousands grouping and no decimals, e.g. "12.340 Kg.".
    /// </summary>
    public string KgDisplay => Kg is null
        ? string.Empty
        : Kg.Value.ToString("N0", Indonesian) + " Kg.";

    /// <summary>
    /// Local-time formatted display for the printed line. Stored value
    /// is UTC; this getter applies <c>.ToLocalTime()</c> at display
    /// time.
    /// </summary>
    public string AtDisplay =>
        At is { } dt
            ? dt.ToLocalTime().ToString("dd MMM yyyy HH:mm:ss", Indonesian)
            : string.Empty;

    /// <summary>
    /// Builds the ordered weight-block list a detach slip prints for one
    /// document kind. The In docs carry a single row, <c>DetachPhase1Out</c>
    /// three rows, and <c>DetachPhase2Out</c> the full seven-row breakdown
    /// so the operator can read back the entire weigh trail off the
    /// printed slip. Other document kinds get an empty list.
    /// </summary>
    public static List<DetachWeightBlock> For(DetachSlipInfo slip, PrintDocType docType) =>
        docType switch
        {
            PrintDocType.DetachPhase1In =>
            [
                new DetachWeightBlock { Description = "Kepala, Container dan Cargo", Kg = slip.Phase1GrossKg, At = slip.Phase1GrossAt },
            ],

            PrintDocType.DetachPhase1Out =>
            [
                new DetachWeightBlock { Description = "Kepala IN, Container dan Cargo", Kg = slip.Phase1GrossKg, At = slip.Phase1GrossAt },
                new DetachWeightBlock { Description = "Kepala IN",                       Kg = slip.Phase1HeadTareKg, At = slip.Phase1HeadTareAt },
                new DetachWeightBlock { Description = "Container dan Cargo",             Kg = slip.ContainerCargoKg, At = slip.Phase1HeadTareAt },
            ],

            PrintDocType.DetachPhase2In =>
            [
                new DetachWeightBlock { Description = "Kepala",  Kg = slip.Phase2HeadTareKg,   At = slip.Phase2HeadTareAt },
            ],

            PrintDocType.DetachPhase2Out =>
            [
                new DetachWeightBlock { Description = "Kepala IN, Container dan Cargo", Kg = slip.Phase1GrossKg,         At = slip.Phase1GrossAt },
                new DetachWeightBlock { Description = "Kepala IN",                       Kg = slip.Phase1HeadTareKg,     At = slip.Phase1HeadTareAt },
                new DetachWeightBlock { Description = "Container dan Cargo",             Kg = slip.ContainerCargoKg,     At = slip.Phase1HeadTareAt },
                new DetachWeightBlock { Description = "Kepala OUT",                      Kg = slip.Phase2HeadTareKg,     At = slip.Phase2HeadTareAt },
                new DetachWeightBlock { Description = "Kepala OUT dan Container",        Kg = slip.Phase2CombinedKg,     At = slip.Phase2CombinedAt },
                new DetachWeightBlock { Description = "Container",                      Kg = slip.EmptyContainerKg,     At = slip.Phase2CombinedAt },
                new DetachWeightBlock { Description = "Cargo/Nett",                      Kg = slip.NetCargoKg,           At = slip.Phase2CombinedAt, Emphasised = true },
            ],

            _ => [],
        };
}
