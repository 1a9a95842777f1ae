using System.Globalization;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Post-done summary rendered on <c>WeighChargeServiceTicket</c> (DATE /
/// Tarif Timbang / Tarif Overtime / Tarif Bongkar / TOTAL). Charges are
/// snapshotted into this object, so the printer can emit accurate values
/// without holding the queue row in memory.
/// </summary>
public sealed class ChargeSlipInfo
{
    /// <summary>
    /// Cultures are cached, so this and the shared instance in DetachWeightBlock format the same
    /// way.
    /// </summary>
    private static readonly CultureInfo Indonesian = new("id-ID");

    public DateTime? QueuedAt { get; init; }

    /// <summary>
    /// Total is stored as given, not summed from the three charges, so it prints whatever the
    /// server sent.
    /// </summary>
    public decimal WeighCharge { get; init; }
    public decimal OvertimeCharge { get; init; }
    public decimal LoadingCharge { get; init; }
    public decimal TotalCharge { get; init; }

    /// <summary>Indonesian long-month form — "10-Juli-2026".</summary>
    public string QueuedAtDisplay => QueuedAt?.ToString("dd-MMMM-yyyy", Indonesian) ?? string.Empty;

    public string WeighChargeDisplay => Rupiah(WeighCharge);
    public string OvertimeChargeDisplay => Rupiah(OvertimeCharge);
    public string LoadingChargeDisplay => Rupiah(LoadingCharge);
    public string TotalChargeDisplay => Rupiah(TotalCharge);

    /// <summary>
    /// N2 always shows two decimals with Indonesian separators and no space after the symbol:
    /// 150000 prints as "Rp150.000,00".
    /// </summary>
    private static string Rupiah(decimal value) => "Rp" + value.ToString("N2", Indonesian);
}
