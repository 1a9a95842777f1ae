using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;
using static SELVODOR.LMS.WeighbridgeDesktop.Tests.Services.Loopback;

namespace SELVODOR.LMS.WeighbridgeDesktop.Tests.Services;

public class PrintingTests
{
    private static WeighmentSlipData Slip(PrintTransactionFlow flow = PrintTransactionFlow.Outbound, PrintStage stage = PrintStage.WbOut,
        bool loyalty = false) => new()
    {
        CompanyName = "PT Contoh", WeighingNumber = "WB/2025\\001", TruckContainerNo = "B 1234 XY", ItemProduct = "Jagung",
        TransactionFlow = flow, Stage = stage, LoyaltyQrEligible = loyalty, TareWeightKg = 14_000m, GrossWeightKg = 39_500m,
        TareWeightAt = new DateTime(2025, 1, 2, 2, 30, 0), GrossWeightAt = new DateTime(2025, 1, 2, 3, 4, 5),
        PrintedAt = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc),
    };

    private sealed class RecordingPrinter(string id, List<string> log) : IPrinter
    {
        public Task PrintAsync(WeighmentSlipData data, PrintDocType docType, CancellationToken ct = default)
        {
            // Every printer the factory builds shares one log, so each append is locked.
            lock (log) log.Add($"{id}:{docType}");
            // BROKEN returns a faulted task instead of throwing synchronously.
            return id == "BROKEN" ? Task.FromException(new IOException("jammed")) : Task.CompletedTask;
        }
    }

    /// <summary>
    /// Two copies give two entries, Copies 0 still prints once, and LoyaltyQr appears only for an
    /// eligible slip. The lower-case 'a' output is skipped. The BROKEN seal is attempted but not
    /// counted, so the returned count is 3, or 4 with the loyalty QR. A flow and stage with no rule
    /// print nothing.
    /// </summary>
    [Theory]
    [InlineData(PrintTransactionFlow.Outbound, PrintStage.WbOut, false, "A:WeighSlip A:WeighSlip B:DeliveryNote BROKEN:Seal", 3)]
    [InlineData(PrintTransactionFlow.Outbound, PrintStage.WbOut, true, "A:WeighSlip A:WeighSlip B:DeliveryNote A:LoyaltyQr BROKEN:Seal", 4)]
    [InlineData(PrintTransactionFlow.Inbound, PrintStage.WbIn, false, "B:LoadSlip", 1)]
    [InlineData(PrintTransactionFlow.Inbound, PrintStage.WbOut, false, "", 0)]
    public async Task Router_prints_the_outputs_of_the_rule_for_the_flow_and_stage(
        PrintTransactionFlow flow, PrintStage stage, bool loyalty, string expected, int printed)
    {
        var bridge = new BridgeConfig
        {
            Printers = [new() { PrinterId = "A" }, new() { PrinterId = "B" }, new() { PrinterId = "BROKEN" }],
            PrintRouting = new()
            {
                Rules =
                [
                    new() { TransactionFlow = PrintTransactionFlow.Outbound, Stage = PrintStage.WbOut, Outputs =
                    [
                        new() { DocType = PrintDocType.WeighSlip, PrinterId = "A", Copies = 2 },
                        new() { DocType = PrintDocType.DeliveryNote, PrinterId = "B", Copies = 0 }, // still one copy
                        new() { DocType = PrintDocType.LoyaltyQr, PrinterId = "A" },
                        // Printer ids match case-sensitively: no printer "a", so this output is skipped.
                        new() { DocType = PrintDocType.Charge, PrinterId = "a" },
                        new() { DocType = PrintDocType.Seal, PrinterId = "BROKEN" },
                    ] },
                    new() { TransactionFlow = PrintTransactionFlow.Inbound, Stage = PrintStage.WbIn, Outputs =
                        [new() { DocType = PrintDocType.LoadSlip, PrinterId = "B" }] },
                ],
            },
        };
        var log = new List<string>();
        // The factory builds one RecordingPrinter per configured printer. The last argument is the
        // company name the router writes onto the slip, which the final assertion checks.
        var router = new PrinterRouter(bridge, p => new RecordingPrinter(p.PrinterId, log), NullLogger<PrinterRouter>.Instance, "PT Router");
        var data = Slip(flow, stage, loyalty);

        Assert.Equal(printed, await router.RouteAsync(data));
        Assert.Equal(expected, string.Join(' ', log));
        // HasRuleFor is true exactly for the rows whose flow and stage have a rule.
        Assert.Equal(expected.Length > 0, router.HasRuleFor(data));
        Assert.Equal("PT Router", data.CompanyName);
    }

    [Fact]
    public async Task Save_to_file_writes_the_60_column_text_layout_named_after_type_number_and_time()
    {
        // The temporary folder is deleted in finally, even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory("slips-").FullName;
        try
        {
            var printer = new SaveToFilePrinter(new PrinterConfig { PrinterId = "FILE-01", SaveToFilePath = folder },
                NullLogger<SaveToFilePrinter>.Instance);
            var data = Slip();

            await printer.PrintAsync(data, PrintDocType.DeliveryNote);

            var file = Assert.Single(Directory.GetFiles(folder));
            // The file name is the doc type, then the weighing number with slash and backslash
            // turned into '-', then the UTC PrintedAt time as yyyyMMdd_HHmmss.
            Assert.Equal("DeliveryNote_WB-2025-001_20250102_030405.txt", Path.GetFileName(file));
            var text = await File.ReadAllTextAsync(file);
            // The file holds exactly the 60-column Large text layout.
            Assert.Equal(EscPosBuilder.BuildText(data, PrintDocType.DeliveryNote, 60, PrintTextSize.Large), text);
            Assert.Contains(new string('=', 60) + Environment.NewLine, text);
            Assert.Contains("Tujuan", text);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData(58, 32)]
    [InlineData(80, 48)]
    [InlineData(112, 67)]
    public void Receipt_text_is_laid_out_at_the_paper_width_and_has_no_loyalty_qr_layout(int paperMm, int chars)
    {
        // Columns per paper width: 58 mm gives 32, 80 mm gives 48 and 112 mm gives 67.
        Assert.Equal(chars, EscPosBuilder.CharsPerLineFor(paperMm));
        var lines = EscPosBuilder.BuildText(Slip(), PrintDocType.WeighSlip, chars, PrintTextSize.Normal).Split(Environment.NewLine);

        Assert.Contains(new string('=', chars), lines);
        // The title line is padded, so once trimmed it is shorter than the width.
        Assert.Contains(lines, l => l.Contains("SLIP TIMBANG") && l.Trim().Length < chars);
        // The weighing time stays beside the weight only when both fit the line.
        Assert.Equal(chars >= 56, lines.Any(l => l.StartsWith("Berat Kosong") && l.Contains('@')));
        // LoyaltyQr has no text layout, so BuildText returns an empty string for it.
        Assert.Empty(EscPosBuilder.BuildText(Slip(), PrintDocType.LoyaltyQr, chars, PrintTextSize.Normal));
    }

    [Fact]
    public void A_first_weighing_slip_prints_the_weight_taken_and_no_net()
    {
        // Only gross is set at the first stage, so the slip shows that single weight.
        var data = new WeighmentSlipData { Stage = PrintStage.WbIn, GrossWeightKg = 26_340m };

        var text = EscPosBuilder.BuildText(data, PrintDocType.WeighSlip, 60, PrintTextSize.Normal);

        // Weights print with a thousands separator, as in 26,340 kg.
        Assert.Contains("Berat Isi   (Gross)  : 26,340 kg", text);
        Assert.DoesNotContain("Berat Kosong", text);
        Assert.DoesNotContain("NET WEIGHT", text);
        Assert.DoesNotContain(">>>", text);
    }

    [Fact]
    public void A_detach_phase_2_out_slip_prints_the_container_head_and_seven_rows_with_the_net_cargo()
    {
        var at = new DateTime(2025, 1, 2, 3, 0, 0, DateTimeKind.Utc);
        var data = new WeighmentSlipData
        {
            Stage = PrintStage.WbOut, Detach = new()
            {
                ContainerNo = "MSKU1234567", HeadPlate = "B 9 TT", Phase1GrossKg = 29_640m, Phase1GrossAt = at, Phase1HeadTareKg = 7_720m,
                Phase1HeadTareAt = at, Phase2HeadTareKg = 7_850m, Phase2HeadTareAt = at, Phase2CombinedKg = 11_430m, Phase2CombinedAt = at,
            },
        };

        var lines = EscPosBuilder.BuildText(data, PrintDocType.DetachPhase2Out, 60, PrintTextSize.Normal).Split(Environment.NewLine);

        Assert.Contains("No. Container     : MSKU1234567", lines);
        Assert.Contains("No. Kepala        : B 9 TT", lines);
        // The rows are derived as follows: 29,640 - 7,720 = 21,920 for container and cargo, 11,430
        // - 7,850 = 3,580 for the container, and 21,920 - 3,580 = 18,340 for the cargo.
        string[] rows = ["Kepala IN, Container dan Cargo: 29,640", "Kepala IN                     : 7,720", "Container dan Cargo           : 21,920",
            "Kepala OUT                    : 7,850", "Kepala OUT dan Container      : 11,430", "Container                     : 3,580",
            "Cargo/Nett                    : 18,340"];
        // Each kg row is cut before " kg", so labels and values are compared without the unit.
        Assert.Equal(rows, lines.Where(l => l.Contains(" kg")).Select(l => l[..(l.IndexOf(" kg"))]));
        Assert.Contains(lines, l => l.Trim() == ">>> 18,340 KG <<<");
        Assert.DoesNotContain(lines, l => l.StartsWith("Berat"));
    }

    [Fact]
    public async Task Network_printer_sends_one_esc_pos_job_sized_for_the_paper_and_text_size()
    {
        using var device = Listen(out var port);
        var config = new PrinterConfig { PrinterId = "TH-01", Ip = "127.0.0.1", Port = port, PaperWidthMm = 58, TextSize = PrintTextSize.Large };
        var printer = new NetworkEscPosPrinter(config, NullLogger<NetworkEscPosPrinter>.Instance);

        var print = printer.PrintAsync(Slip(), PrintDocType.WeighSlip);
        using var link = await AcceptAsync(device);
        // Reading to end collects everything the printer sent before closing, which is a single
        // job.
        var job = await ReadToEndAsync(link);
        await print;

        // ESC @, GS ! 0x11 (double width and height, so 32 columns hold 16), text, ESC d 4, GS V 1.
        Assert.Equal([0x1B, 0x40, 0x1D, 0x21, 0x11], job[..5]);
        Assert.Equal([0x1B, 0x64, 4, 0x1D, 0x56, 1], job[^6..]);
        // The text between the prefix and suffix is the 16-column layout, with CRLF turned into
        // LF.
        var text = EscPosBuilder.BuildText(Slip(), PrintDocType.WeighSlip, 16, PrintTextSize.Large).Replace("\r\n", "\n");
        Assert.Equal(text, Encoding.ASCII.GetString(job[5..^6]));
        // LoyaltyQr has no ESC/POS text form, so the network printer throws NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => printer.PrintAsync(Slip(), PrintDocType.LoyaltyQr));
    }

    [Fact]
    public void Code128_encodes_code_set_b_with_its_checksum_and_stop()
    {
        // "ABC" = values 33, 34, 35; checksum (104 + 1*33 + 2*34 + 3*35) % 103 = 310 % 103 = 1.
        const string startB = "211214", a = "111323", b = "131123", c = "131321", check1 = "222122", stop = "2331112";
        // Each digit in the pattern strings is one bar or space width, and the widths alternate
        // starting with a bar.
        Assert.Equal((startB + a + b + c + check1 + stop).Select(ch => ch - '0'), Code128.Encode("ABC"));

        const string value = "WB-2025/0001 ~x";
        var widths = Code128.Encode(value);
        // Counting start and checksum, every symbol spans 11 modules and the stop spans 13. For 15
        // characters: 11 × 17 + 13 = 200.
        Assert.Equal(11 * (value.Length + 2) + 13, widths.Sum());
        // Bar first and last: six widths a symbol plus seven for the stop.
        Assert.Equal(6 * (value.Length + 2) + 7, widths.Count);
        // Chunking by six puts the 7-width stop across the last two chunks, so skipping them
        // leaves exactly the start, data and checksum symbols.
        Assert.All(widths.Chunk(6).SkipLast(2), symbol => Assert.Equal(11, symbol.Sum()));

        // Empty input, a tab and a non-ASCII letter all give no widths, since code set B covers
        // only printable ASCII.
        Assert.Empty(Code128.Encode(""));
        Assert.Empty(Code128.Encode("WB\t1"));
        Assert.Empty(Code128.Encode("Timbangan é"));
    }

    [Theory]
    [InlineData(629, 1500, 0.9f)]
    [InlineData(629, 300, 0.9f)]
    [InlineData(2338, 1653, 0.6f)]
    public void Copy_stamp_stays_inside_the_page_at_its_angle_and_fills_the_coverage(int w, int h, float coverage)
    {
        // "COPY" in bold Arial measures about 3 : 1 at any size.
        const float probeW = 330f, probeH = 115f;
        // EmSizeFor scales the probe box measured at size 100. The stamp's box is then the probe
        // size times em over 100.
        var em = CopyStampLayout.EmSizeFor(w, h, probeW, probeH, 100, coverage);
        var (tw, th) = (probeW * em / 100, probeH * em / 100);
        var (cx, cy) = CopyStampLayout.CentreFor(w, h, tw, th, coverage);

        var rad = CopyStampLayout.AngleDegrees * Math.PI / 180;
        // Each corner of the stamp box is rotated about the centre by the stamp angle, and each
        // must stay on the page.
        var corners = new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }.Select(k =>
        {
            var (x, y) = (k.Item1 * tw / 2, k.Item2 * th / 2);
            return (X: cx + x * Math.Cos(rad) - y * Math.Sin(rad), Y: cy + x * Math.Sin(rad) + y * Math.Cos(rad));
        }).ToList();

        Assert.All(corners, p => Assert.True(p.X >= 0 && p.X <= w && p.Y >= 0 && p.Y <= h, $"corner {p} off the {w}x{h} page"));
        var spanW = corners.Max(p => p.X) - corners.Min(p => p.X);
        var spanH = corners.Max(p => p.Y) - corners.Min(p => p.Y);
        // The rotated span must match the coverage share of at least one page dimension to within
        // a pixel.
        Assert.True(Math.Abs(spanW - coverage * w) < 1 || Math.Abs(spanH - coverage * h) < 1);
    }
}
