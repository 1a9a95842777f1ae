using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using System.Text;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// The text layout of a slip at a given line width, and the ESC/POS job that prints it on a
/// receipt printer. The saved text file (<see cref="SaveToFilePrinter"/>, 60 columns), the
/// spooler's plain slip and the network receipt printer all print this one layout.
/// </summary>
public static class EscPosBuilder
{
    private const byte Esc = 0x1B;
    private const byte Gs = 0x1D;

    /// <summary>Blank lines fed after the text so the last line clears the cutter.</summary>
    private const byte FeedLines = 4;

    /// <summary>
    /// Font A is 12 dots wide at 203 dpi: 48 characters on an 80 mm roll, 32 on a 58 mm roll;
    /// other widths in proportion to 80 mm.
    /// </summary>
    public static int CharsPerLineFor(int paperWidthMm) => paperWidthMm switch
    {
        58 => 32,
        80 => 48,
        _ => paperWidthMm * 48 / 80
    };

    /// <summary>
    /// The slip as plain text, <paramref name="charsPerLine"/> columns wide; empty for a document
    /// type with no text layout (the loyalty QR, the Bridalia delivery note). Plain text has no
    /// sizes, so <paramref name="size"/> changes nothing here; <see cref="Build"/> applies it.
    /// </summary>
    public static string BuildText(WeighmentSlipData data, PrintDocType docType, int charsPerLine, PrintTextSize size) =>
        TitleFor(docType) is null ? string.Empty : Layout(data, docType, charsPerLine);

    /// <summary>
    /// One ESC/POS job: initialise, character size (GS !: Tall doubles the height, Large the
    /// height and width, so a line holds half the characters), the text as ASCII, feed and
    /// partial cut. Empty when <see cref="BuildText"/> has no layout for the type.
    /// </summary>
    public static byte[] Build(WeighmentSlipData data, PrintDocType docType, int charsPerLine, PrintTextSize size)
    {
        var text = BuildText(data, docType, size == PrintTextSize.Large ? charsPerLine / 2 : charsPerLine, size);
        if (text.Length == 0) return [];

        var job = new List<byte>(text.Length + 16) { Esc, (byte)'@' };
        if (size != PrintTextSize.Normal)
            job.AddRange([Gs, (byte)'!', size == PrintTextSize.Large ? (byte)0x11 : (byte)0x01]);
        // The printer's code page is unknown, so anything outside ASCII goes out as '?', except
        // the dashes of the titles.
        foreach (var c in text.Replace("\r\n", "\n"))
            job.Add(c < 0x80 ? (byte)c : c is '—' or '–' ? (byte)'-' : (byte)'?');
        job.AddRange([Esc, (byte)'d', FeedLines, Gs, (byte)'V', 1]);
        return job.ToArray();
    }

    /// <summary>The heading of each document type with a text layout; null for the rest.</summary>
    private static string? TitleFor(PrintDocType docType) => docType switch
    {
        PrintDocType.WeighSlip           => "SLIP TIMBANG / WEIGH SLIP",
        PrintDocType.DeliveryNote        => "SURAT JALAN / DELIVERY NOTE (WH)",
        PrintDocType.DeliveryNotePort    => "SURAT JALAN / DELIVERY NOTE (PORT)",
        PrintDocType.LoadSlip            => "SLIP MUAT / LOAD SLIP",
        PrintDocType.Seal                => "SEAL PAS KELUAR",
        PrintDocType.Charge              => "TANDA TERIMA BIAYA OPERASIONAL PEMUATAN",
        PrintDocType.DetachPhase1In  => "SLIP TIMBANG — PHASE 1 WB IN",
        PrintDocType.DetachPhase1Out => "SLIP TIMBANG — PHASE 1 WB OUT",
        PrintDocType.DetachPhase2In  => "SLIP TIMBANG — PHASE 2 WB IN",
        PrintDocType.DetachPhase2Out => "SLIP TIMBANG — PHASE 2 WB OUT",
        _ => null
    };

    /// <summary>
    /// The layout itself, <paramref name="width"/> columns wide. A type without a title of its own
    /// is headed with its enum name (the saved text file prints every type).
    /// </summary>
    internal static string Layout(WeighmentSlipData d, PrintDocType docType, int width)
    {
        var sb = new StringBuilder();
        sb.AppendLine();
        Center(d.CompanyName);
        Center(TitleFor(docType) ?? docType.ToString());
        // A reprint says so on the page, as the rendered slips carry their COPY stamp.
        if (d.IsReprint) Center("*** COPY ***");
        Sep('=');
        Line("No. Timbang", d.WeighingNumber);
        Line("Entry Pass", d.EntryPassCode);
        Line("Tanggal", d.PrintedAt.ToString("dd MMM yyyy HH:mm"));
        Line("Tipe", d.OperationMode.ToString().ToUpper());
        Sep('-');
        Line("Kendaraan", d.TruckContainerNo);
        Line("Transporter", d.Transporter);
        Line("Komoditi", d.ItemProduct);
        Line("Gudang", d.Warehouse);
        Line("Lokasi", d.Location);
        // Destination and address are printed only on the delivery-note types.
        if (PrintDocTypeLabels.IsDeliveryNote(docType))
        {
            Sep('-');
            Line("Tujuan", d.Destination);
            Line("Alamat", d.Address);
        }
        Sep('-');
        // A detach form prints its container, head and weight rows (as DetachSlipControl does) in
        // place of tare, gross and net; the rows' times are UTC.
        if (d.Detach is { } detach && DetachWeightBlock.For(detach, docType) is { Count: > 0 } rows)
        {
            Line("No. Container", detach.ContainerNo);
            Line("No. Kepala", detach.HeadPlate);
            Sep('-');
            foreach (var row in rows)
            {
                if (row.Emphasised) Sep('=');
                Weight($"{row.Description,-30}: ", row.Kg, row.At?.ToLocalTime());
                if (row.Emphasised) Center($">>> {row.Kg:N0} KG <<<");
            }
            Sep('=');
        }
        else
        {
            // A first weighing prints only the weights already taken, and no net (the slip data's rule).
            if (d.ShowTare) Weight("Berat Kosong (Tare)  : ", d.TareWeightKg, d.TareWeightAt);
            if (d.ShowGross) Weight("Berat Isi   (Gross)  : ", d.GrossWeightKg, d.GrossWeightAt);
            Sep('=');
            if (d.ShowGrossAndNet)
            {
                Center("BERAT BERSIH / NET WEIGHT");
                Center($">>> {d.NetWeightKg:N0} KG <<<");
                Sep('=');
            }
        }

        // The reference-document block, along with its closing separator, is left out entirely
        // when there are no reference documents.
        if (d.SelectedRefDocs.Count > 0)
        {
            sb.AppendLine("Ref Dokumen:");
            foreach (var b in d.SelectedRefDocs)
                sb.AppendLine($"  {b.RefDocNo,-20}  {b.TakeQty:N0} kg  ({b.TotalBags} bags)");
            Sep('-');
        }
        // The charge receipt lists the charges read for the weighing, as ChargeControl does.
        if (docType == PrintDocType.Charge && d.Charge is { } charge)
        {
            Line("Tanggal Antri", charge.QueuedAtDisplay);
            Line("Biaya Timbang", charge.WeighChargeDisplay);
            Line("Biaya Lembur", charge.OvertimeChargeDisplay);
            Line("Biaya Muat", charge.LoadingChargeDisplay);
            Line("Total Biaya", charge.TotalChargeDisplay);
            Sep('-');
        }
        if (!string.IsNullOrEmpty(d.SealNumber)) Line("No. Seal", d.SealNumber);
        if (!string.IsNullOrEmpty(d.Remarks)) Line("Catatan", d.Remarks);
        Line("Dicetak", d.PrintedAt.ToString("dd/MM/yyyy HH:mm:ss"));
        Sep('=');

        return sb.ToString();

        void Sep(char ch = '-') =>
            sb.AppendLine(new string(ch, width));
        void Center(string text)
        {
            // Text longer than the width would give a negative pad, so it is clamped to 0 and the
            // line is printed flush left and overflows. At 60 columns a 20-character title gets
            // (60−20)/2 = 20 spaces in front of it.
            var pad = Math.Max(0, (width - text.Length) / 2);
            sb.AppendLine(new string(' ', pad) + text);
        }
        void Line(string label, string value) =>
            sb.AppendLine($"{label,-18}: {value ?? "-"}");
        void Weight(string label, decimal? kg, DateTime? at)
        {
            // The weighing time follows the weight on the same line when it fits (60 columns);
            // on a receipt roll it moves to the next line. A weight not yet taken prints as "-".
            var weight = kg is null ? $"{label}-" : $"{label}{kg:N0} kg";
            var time = $"@ {at?.ToString("dd/MM/yy HH:mm:ss") ?? "-"}";
            if (weight.Length + 4 + time.Length <= width)
                sb.AppendLine($"{weight}    {time}");
            else
                sb.AppendLine(weight).AppendLine(new string(' ', Math.Max(0, width - time.Length)) + time);
        }
    }
}
