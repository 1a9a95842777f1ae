using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Enums;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

/// <summary>
/// Everything a weighment slip needs, gathered by the desktop and handed to the host.
/// </summary>
public sealed partial class WeighmentSlipData
{
    /// <summary>
    /// Opaque pass code printed as given; empty means the caller supplied none, and the slip shows
    /// a blank cell.
    /// </summary>
    public string EntryPassCode { get; init; } = string.Empty;

    public string WeighingNumber { get; init; } = string.Empty;

    public string SjExternal { get; init; } = string.Empty;

    public string DocNo { get; init; } = string.Empty;

    public string DocumentType { get; init; } = string.Empty;

    public string DeliveryNo { get; init; } = string.Empty;

    public string TruckContainerNo { get; init; } = string.Empty;

    public string Transporter { get; init; } = string.Empty;

    public string DriverName { get; init; } = string.Empty;

    public string TallyOfficer { get; init; } = string.Empty;

    public string WeighbridgeOfficer { get; init; } = string.Empty;

    public string ItemProduct { get; init; } = string.Empty;

    public string CargoOwner { get; init; } = string.Empty;

    public string Packaging { get; init; } = string.Empty;

    public string Vessel { get; init; } = string.Empty;

    public string Project { get; init; } = string.Empty;
    public string CustomerCode { get; init; } = string.Empty;

    public string ProductCode { get; init; } = string.Empty;
    public string SalesOrderNo { get; init; } = string.Empty;
    public string ConsigneeDestination { get; init; } = string.Empty;
    public string QrEncryptedWeighingNo { get; init; } = string.Empty;

    public string Warehouse { get; init; } = string.Empty;

    public string Storage { get; init; } = string.Empty;

    public string Location { get; init; } = string.Empty;

    public string Destination { get; init; } = string.Empty;

    public string Address { get; init; } = string.Empty;

    public string ShipTo { get; init; } = string.Empty;

    /// <summary>Which weighment the slip records — set by the caller, never inferred.</summary>
    public PrintStage Stage { get; init; } = PrintStage.WbOut;

    public string WeighingLine { get; init; } = string.Empty;

    /// <summary>
    /// Null means no bag count was captured, and BagCountDisplay then renders an empty string
    /// rather than zero.
    /// </summary>
    public System.Nullable<int> BagCount { get; init; }

    /// <summary>
    /// Null hides the target row through HasTargetWeight; zero is a real value and still prints as
    /// "0 KG".
    /// </summary>
    public decimal? TargetWeightKg { get; init; }

    /// <summary>
    /// Only entries with a non-blank RefDocNo reach PicklistDisplay; an empty list yields an empty
    /// string.
    /// </summary>
    public IReadOnlyList<RefDocItemDto> SelectedRefDocs { get; init; } = Array.Empty<RefDocItemDto>();
    public bool HasConsigneeDestination => !string.IsNullOrWhiteSpace(ConsigneeDestination);
    public bool HasShippingAddress => !string.IsNullOrWhiteSpace(Address);
    /// <summary>
    /// The vessel moves down one row when a consignee destination occupies row 1, so the two never
    /// overlap.
    /// </summary>
    public int VesselSlipRow => HasConsigneeDestination ? 2 : 1;
    public bool LoyaltyQrEligible { get; init; }
    public IReadOnlyList<string> SealNumbers { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Defaults to UTC; every display goes through ToLocal, which treats Unspecified values as UTC
    /// too.
    /// </summary>
    public DateTime PrintedAt { get; init; } = DateTime.UtcNow;

    public OperationMode OperationMode { get; init; }

    /// <summary>
    /// Explicit slip template: inbound, outbound, or weighing-service. Null is the backward-compatible
    /// default — routed from <see cref="OperationMode"/> (inbound for Inbound, otherwise outbound).
    /// </summary>
    public PrintTransactionFlow? TransactionFlow { get; init; }

    /// <summary>Effective template flow for rendering and admin preview.</summary>
    public PrintTransactionFlow RoutingFlow => TransactionFlow ?? (OperationMode == OperationMode.Inbound
        ? PrintTransactionFlow.Inbound
        : PrintTransactionFlow.Outbound);
    public System.Nullable<Guid> LineId { get; init; }

    /// <summary>
    /// Tare weight in kilograms. A zero tare is legitimate — it stays zero until a weighing records it.
    /// </summary>
    public decimal TareWeightKg { get; init; }

    /// <summary>When the tare was weighed, if known.</summary>
    public System.Nullable<DateTime> TareWeightAt { get; init; }

    public decimal GrossWeightKg { get; init; }
    public System.Nullable<DateTime> GrossWeightAt { get; init; }
    /// <summary>
    /// Absolute difference, so a slip where the tare exceeds the gross still prints a positive net.
    /// For example, gross 12,000 and tare 15,000 give a net of 3,000.
    /// </summary>
    public decimal NetWeightKg => Math.Abs(GrossWeightKg - TareWeightKg);
    /// <summary>
    /// A first-weighing slip (WbIn) shows only the weights already recorded; every later stage
    /// shows gross and net.
    /// </summary>
    public bool ShowGrossAndNet => Stage != PrintStage.WbIn;
    /// <summary>
    /// At WbIn the tare appears only once it is non-zero, so an unweighed zero tare is not printed
    /// as a measurement.
    /// </summary>
    public bool ShowTare => ShowGrossAndNet || TareWeightKg > 0m;
    public bool ShowGross => ShowGrossAndNet || GrossWeightKg > 0m;

    /// <summary>
    /// For example, 12345.6 renders as "12.346 Kg", because id-ID groups digits with a dot and N0
    /// rounds to a whole number.
    /// </summary>
    public string TareDisplay => $"{TareWeightKg.ToString("N0", Indonesian)} Kg";

    public string GrossDisplay => $"{GrossWeightKg.ToString("N0", Indonesian)} Kg";

    public string NetDisplay => $"{NetWeightKg.ToString("N0", Indonesian)} Kg";
    public string TareDisplayKg => $"{TareWeightKg.ToString("N0", Indonesian)} KG";
    public string GrossDisplayKg => $"{GrossWeightKg.ToString("N0", Indonesian)} KG";
    public string NetDisplayKg => $"{NetWeightKg.ToString("N0", Indonesian)} KG";
    public string DateDisplay => ToLocal(PrintedAt).ToString("dd-MMMM-yyyy", Indonesian);

    public string PrintedAtStampDisplay => ToLocal(PrintedAt).ToString("dd MMMM yyyy HH:mm:ss", Indonesian);
    /// <summary>
    /// Settable after construction, unlike most members, so a reprint can flag an already built
    /// slip.
    /// </summary>
    public bool IsReprint { get; set; }
    public string DateSlashDisplay => ToLocal(PrintedAt).ToString("yyyy/MM/dd", Indonesian);
    public string CustomerDisplay => string.IsNullOrWhiteSpace(CustomerCode)
        ? CargoOwner
        : $"{CustomerCode} - {CargoOwner}";

    /// <summary>
    /// Falls back to the external SJ number when no internal document number exists.
    /// </summary>
    public string DocNoDisplay => string.IsNullOrWhiteSpace(DocNo) ? SjExternal : DocNo;

    public bool IsWeighingService => TransactionFlow == PrintTransactionFlow.WeighingService;

    /// <summary>
    /// SO or PO per DocumentType on weighing-service slips; otherwise, or when unclear, the generic
    /// document number label.
    /// </summary>
    public string DocNumberLabel => !IsWeighingService
        ? "Doc Number"
        : DocumentType.ToUpperInvariant() switch
        {
            var type when type.Contains("SO") => "SO Number",
            var type when type.Contains("PO") => "PO Number",
            _ => "Doc Number",
        };

    public bool HasDeliveryNo => !string.IsNullOrWhiteSpace(DeliveryNo);

    public string DriverSignatureDisplay => Signature(DriverName);

    /// <summary>
    /// The wide blank leaves room for a handwritten signature when no driver name is known.
    /// </summary>
    public string DriverSignatureWideDisplay =>
        !string.IsNullOrWhiteSpace(DriverName) ? DriverSignatureDisplay : "(                    )";

    public string TallySignatureDisplay => Signature(TallyOfficer);

    public string WeighbridgeSignatureDisplay => Signature(WeighbridgeOfficer);
    private static string Signature(string name) =>
        string.IsNullOrWhiteSpace(name) ? "( )" : $"( {name.Trim()} )";

    public string BagCountDisplay => BagCount?.ToString("N0", Indonesian) ?? string.Empty;
    public string TargetWeightDisplay => TargetWeightKg.HasValue
        ? $"{TargetWeightKg.Value.ToString("N0", Indonesian)} KG"
        : string.Empty;
    public bool HasTargetWeight => TargetWeightKg.HasValue;

    public string PicklistDisplay => string.Join(" | ", SelectedRefDocs
        .Where(r => !string.IsNullOrWhiteSpace(r.RefDocNo))
        .Select(r => r.TakeQty > 0m ? $"{r.RefDocNo} #{r.TakeQty.ToString("N0", Indonesian)}" : r.RefDocNo));

    public bool HasBothWeighTimes => TareWeightAt.HasValue && GrossWeightAt.HasValue;
    public bool HasWeighingLine => !string.IsNullOrWhiteSpace(WeighingLine);
    public string WeighedInDisplay => TimeOf(Earlier);
    public string WeighedOutDisplay => TimeOf(Later);
    private DateTime? Earlier => Order(first: true);
    private DateTime? Later => Order(first: false);

    private DateTime? Order(bool first)
    {
        // With either time missing, both in and out times print empty rather than guessing an
        // order.
        if (!HasBothWeighTimes) return null;
        var tare = TareWeightAt!.Value;
        var gross = GrossWeightAt!.Value;
        // Compared after local conversion so Local-kind and UTC-kind stamps are ordered on the
        // same clock; a tie counts the tare as first.
        var tareFirst = ToLocal(tare) <= ToLocal(gross);
        return first == tareFirst ? tare : gross;
    }

    /// <summary>
    /// No culture is passed here; a HH:mm:ss pattern has no culture-dependent parts.
    /// </summary>
    private static string TimeOf(DateTime? value) => value is { } v ? ToLocal(v).ToString("HH:mm:ss") : string.Empty;

    // Bracketed so the timestamp reads apart from the weight beside it.
    public string TareWeightAtDisplay => Bracketed(TareWeightAt);

    public string GrossWeightAtDisplay => Bracketed(GrossWeightAt);

    private static string Bracketed(DateTime? value) =>
        value is { } v ? $"({ToLocal(v):HH:mm:ss})" : string.Empty;

    public string WeighedAtDisplay
    {
        // At stage 2 the second weighing is the gross; at stage 1 it is the tare.
        get
        {
            // Falls back to the print time when the relevant weighing has no timestamp.
            DateTime? at = ShowGrossAndNet ? GrossWeightAt : TareWeightAt;
            return ToLocal(at ?? PrintedAt).ToString("HH:mm:ss");
        }
    }

    // A value not already local is read as UTC and converted to local time.
    private static DateTime ToLocal(DateTime value) =>
        value.Kind == DateTimeKind.Local ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();

    public DetachSlipInfo? Detach { get; init; }

    public ChargeSlipInfo? Charge { get; set; }

    public string? SealNumber { get; init; }

    public string? Remarks { get; init; }

    public string CompanyName { get; set; } = string.Empty;

    public byte[] LogoPng { get; set; } = Array.Empty<byte>();

    /// <summary>id-ID (comma-decimal) is the canonical format for the reference slip; ToString()
    /// reads the host's OS culture, which an unattended PC1 does not hold, so never rely on it.</summary>
    private static readonly System.Globalization.CultureInfo Indonesian =
        System.Globalization.CultureInfo.GetCultureInfo("id-ID");
}
