using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using Microsoft.Extensions.Logging;
using System.Text;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// <para>
/// Writes a slip as a plain-text file instead of sending it to a printer, so the slip ends up
/// somewhere visible (a shared folder, an inbox someone else prints from).
/// </para>
/// <para>
/// The folder comes from <see cref="PrinterConfig.SaveToFilePath"/>; when that is blank it falls
/// back to a folder under the user's AppData — never the process working directory. Each slip is
/// one <c>.txt</c> file named after the document and weighing number, so the office can tell them
/// apart at a glance.
/// </para>
/// </summary>
public sealed class SaveToFilePrinter : IPrinter
{
    /// <summary>Default folder when the printer config has no path — created on first use.</summary>
    private static readonly string DefaultOutputPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELVODOR.LMS.WeighbridgeDesktop", "PrintOutput");

    private readonly PrinterConfig _config;
    private readonly ILogger<SaveToFilePrinter> _logger;

    public SaveToFilePrinter(PrinterConfig config, ILogger<SaveToFilePrinter> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task PrintAsync(WeighmentSlipData data, PrintDocType docType, CancellationToken ct = default)
    {
        // A blank path falls back to the AppData folder. CreateDirectory does nothing when the
        // folder already exists.
        var outputPath = string.IsNullOrWhiteSpace(_config.SaveToFilePath) ? DefaultOutputPath : _config.SaveToFilePath;
        Directory.CreateDirectory(outputPath);

        // Slashes are replaced because the weighing number can contain them and would otherwise
        // create subfolders or break the path. The seconds-level stamp keeps names unique only if
        // two saves of the same slip are at least a second apart; otherwise the later one
        // overwrites the earlier.
        var fileName = $"{docType}_{data.WeighingNumber}_{data.PrintedAt:yyyyMMdd_HHmmss}.txt"
            .Replace("/", "-")
            .Replace("\\", "-");
        var filePath = Path.Combine(outputPath, fileName);

        var content = BuildTextSlip(data, docType);
        // Cancellation can stop the write part-way; the file name is already fixed by then.
        await File.WriteAllTextAsync(filePath, content, Encoding.UTF8, ct);
        _logger.LogInformation("SaveToFilePrinter [{Id}]: saved {DocType} slip → {Path}",
            _config.PrinterId, docType, filePath);
    }

    private static string BuildTextSlip(WeighmentSlipData d, PrintDocType docType)
    {
        // Every separator and centred line is measured against this width; for example, a
        // 20-character title gets (60−20)/2 = 20 spaces in front of it.
        const int W = 60; // plain-text slip width

        var sb = new StringBuilder();
        sb.AppendLine();
        Center(d.CompanyName);
        Center(docType switch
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
            _ => docType.ToString()
        });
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
        sb.AppendLine($"Berat Kosong (Tare)  : {d.TareWeightKg:N0} kg    @ {d.TareWeightAt?.ToString("dd/MM/yy HH:mm:ss") ?? "-"}");
        sb.AppendLine($"Berat Isi   (Gross)  : {d.GrossWeightKg:N0} kg    @ {d.GrossWeightAt?.ToString("dd/MM/yy HH:mm:ss") ?? "-"}");
        Sep('=');
        Center("BERAT BERSIH / NET WEIGHT");
        Center($">>> {d.NetWeightKg:N0} KG <<<");
        Sep('=');

        // The reference-document block, along with its closing separator, is left out entirely
        // when there are no reference documents.
        if (d.SelectedRefDocs.Count > 0)
        {
            sb.AppendLine("Ref Dokumen:");
            foreach (var b in d.SelectedRefDocs)
                sb.AppendLine($"  {b.RefDocNo,-20}  {b.TakeQty:N0} kg  ({b.TotalBags} bags)");
            Sep('-');
        }
        if (!string.IsNullOrEmpty(d.SealNumber)) Line("No. Seal", d.SealNumber);
        if (!string.IsNullOrEmpty(d.Remarks)) Line("Catatan", d.Remarks);
        Line("Dicetak", d.PrintedAt.ToString("dd/MM/yyyy HH:mm:ss"));
        Sep('=');

        return sb.ToString();

        void Sep(char ch = '-') =>
            sb.AppendLine(new string(ch, W));
        void Center(string text)
        {
            // Text longer than W would give a negative pad, so it is clamped to 0 and the line is
            // printed flush left and overflows.
            var pad = Math.Max(0, (W - text.Length) / 2);
            sb.AppendLine(new string(' ', pad) + text);
        }
        void Line(string label, string value) =>
            sb.AppendLine($"{label,-18}: {value ?? "-"}");
    }
}
