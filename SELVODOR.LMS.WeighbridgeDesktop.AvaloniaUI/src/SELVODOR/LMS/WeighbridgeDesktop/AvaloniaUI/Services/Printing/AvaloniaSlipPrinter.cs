using Avalonia.VisualTree;
using SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services.Printing;

/// <summary>
/// Prints a slip by rendering it off screen through Avalonia and handing the bitmap to
/// the Windows spooler.
///
/// <para>An off-screen <c>Window.Show()</c> is not enough on its own: a
/// <c>TemplatedControl</c> needs <c>ApplyTemplate()</c>, and the control must then be
/// measured, arranged and laid out (<c>UpdateLayout()</c>) at its final size before it is
/// rendered. Left at the 0×0 default size the control renders to a single blank pixel.</para>
/// </summary>
public sealed class AvaloniaSlipPrinter : IPrinter
{
    private readonly PrinterConfig _config;
    private readonly ILogger<AvaloniaSlipPrinter> _logger;
    private readonly IUiThreadDispatcher _uiThread;
    private readonly IBusinessUnitBrandingProvider _brandingProvider;

    public AvaloniaSlipPrinter(
        PrinterConfig config,
        IUiThreadDispatcher uiThread,
        IBusinessUnitBrandingProvider brandingProvider,
        ILogger<AvaloniaSlipPrinter> logger)
    {
        _config = config;
        _uiThread = uiThread;
        _brandingProvider = brandingProvider;
        _logger = logger;
    }

    private const double Mm = 96.0 / 25.4;   // 3.7795275590551185 DIPs per millimetre

    // Render scale: how many bitmap pixels one DIP becomes. Avalonia's RenderTargetBitmap
    // dpi is in DIPs-per-inch, so 200 DPI of render resolution = (200/96) px/DIP.
    private const double RenderDpi = 200.0;

    // 80 mm is the standard receipt roll. PaperWidthMm is also wired from the admin
    // UI (value in mm) — when 0, default to 80 mm so a fresh install keeps prior behaviour.
    private const double DefaultReceiptWidthMm = 80.0;

    /// <summary>
    /// A PaperWidthMm of zero or less falls back to 80 mm, which is about 302.36 DIP.
    /// </summary>
    private double ReceiptWidthDip =>
        (_config.PaperWidthMm > 0 ? _config.PaperWidthMm : DefaultReceiptWidthMm) * Mm;

    // Surat Jalan is A4 landscape, which is wider than it is tall.
    private const double DeliveryNoteWidthDip = 297.0 * Mm;    // 1122.5196850393702
    private const double DeliveryNoteHeightDip = 210.0 * Mm;   // 793.7007874015749

    // Layout measurement height for the receipts. The real height is re-measured at
    // full width, below, before sizing the bitmap.
    private const double ProvisionalReceiptHeightDip = 2000.0;

    public async Task PrintAsync(WeighmentSlipData data, PrintDocType docType, CancellationToken ct = default)
    {
        // A configured logo wins over the bundled default, whichever surface
        // (text ESC/POS vs rendered Avalonia control) picks it up.
        var brand = await _brandingProvider.GetAsync(ct);
        // LogoPng is always overwritten, so an empty brand logo also clears any logo already set
        // on data.
        data.LogoPng = brand.LogoPng;
        // An explicit override wins over the seeded default. Blank keeps the default.
        if (brand.Name.Length > 0) data.CompanyName = brand.Name;

        // Continuations run asynchronously, so the awaiting caller does not resume inline on the
        // UI thread inside the posted callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        _uiThread.Post(() =>
        {
            try
            {
                PrintOnUiThread(data, docType);
                // Either SetResult or SetException runs exactly once, so the awaited task always
                // finishes, including when printing throws.
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AvaloniaSlipPrinter [{Id}]: failed", _config.PrinterId);
                tcs.SetException(ex);
            }
        });
        await tcs.Task;
    }

    private void ApplyTypography(Avalonia.Controls.Control control)
    {
        var family = _config.FontFamily?.Trim() ?? string.Empty;
        var weight = _config.FontWeight;
        var scale = SlipTypography.ScaleFor(PrintTextScale.PercentOf(_config));
        // With nothing configured, the method exits before touching the tree, so the controls keep
        // the fonts they were designed with.
        if (family.Length == 0 && weight == PrintFontWeight.AsDesigned && scale == 1.0) return;

        if (family.Length > 0)
            control.SetValue(Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty,
                new Avalonia.Media.FontFamily(family));

        foreach (var text in control.GetSelfAndVisualDescendants().OfType<Avalonia.Controls.TextBlock>())
        {
            if (weight != PrintFontWeight.AsDesigned)
                text.FontWeight = (Avalonia.Media.FontWeight)SlipTypography.WeightFor(
                    (int)text.FontWeight, weight);
            if (scale != 1.0)
                text.FontSize = Math.Round(text.FontSize * scale, 2);
        }

        if (scale != 1.0) ScaleFixedColumns(control, scale);
    }

    /// <summary>
    /// Gives a slip's fixed-width <i>columns</i> the same opt-in enlargement as its text,
    /// so a bigger size does not overlap them.
    ///
    /// Scope: <b>fixed-width absolute Grid columns only</b>. Proportional (<c>*</c>) and
    /// auto columns follow their content and are left alone.
    /// </summary>
    private static void ScaleFixedColumns(Avalonia.Controls.Control control, double scale)
    {
        foreach (var grid in control.GetSelfAndVisualDescendants().OfType<Avalonia.Controls.Grid>())
            foreach (var column in grid.ColumnDefinitions)
                if (column.Width.IsAbsolute)
                    column.Width = new Avalonia.Controls.GridLength(
                        Math.Round(column.Width.Value * scale, 2),
                        Avalonia.Controls.GridUnitType.Pixel);
    }

    private void PrintAsText(WeighmentSlipData data, PrintDocType docType)
    {
        using var logo = ImageFrom(data.LogoPng);
        using var barcode = BarcodeImage(data.WeighingNumber);

        using var doc = new System.Drawing.Printing.PrintDocument();
        doc.PrinterSettings.PrinterName = _config.SpoolerName;
        doc.DocumentName = "DeliveryNote - " + data.WeighingNumber;

        var namedPaper = FindPaperSizeByName(doc.PrinterSettings, _config.PaperName);
        if (namedPaper is not null) doc.DefaultPageSettings.PaperSize = namedPaper;

        // Same reasoning as the bitmap path: when the driver will not turn the page,
        // turning the art is what lets the layout use it.
        var asked = TextModeLandscape(_config.Orientation);
        if (asked is { } want)
        {
            // The default settings and the query handler are different events, so both
            // have to answer.
            doc.DefaultPageSettings.Landscape = want;
            // Only setting DefaultPageSettings can be overridden per page, and only the handler
            // misses the first page's defaults, so both are set to the same value.
            doc.QueryPageSettings += (_, e) => e.PageSettings.Landscape = want;
        }

        var offsetX = SlipTypography.MarginPixels(_config.LeftMarginMm, 100.0);
        var offsetY = SlipTypography.MarginPixels(_config.TopMarginMm, 100.0);

        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            // Display units on a printer are hundredths of an inch, which matches
            // DeliveryNoteTextLayout's sizes and the margins worked out at 100 per inch.
            g.PageUnit = GraphicsUnit.Display;   // hundredths of an inch

            var (availWidth, availHeight) = PrintableHundredths(e);

            // When the driver refuses Landscape the whole page arrives portrait. Turning
            // the art by a quarter-turn restores the shape the layout was built for.
            var rotated = asked == true && !e.PageSettings.Landscape;
            if (rotated)
            {
                // Rotating 90° turns a (0,0)-(w,h) rectangle into (0,0)-(h,w), so the art
                // has to be shifted along its new width or it lands off the page.
                g.TranslateTransform(availWidth, 0);
                g.RotateTransform(90f);
                (availWidth, availHeight) = (availHeight, availWidth);
            }

            _logger.LogInformation(
                "AvaloniaSlipPrinter [{Id}]: DeliveryNote as text on '{Spooler}' — page={PageW}x{PageH}(1/100in) paper='{Paper}' fromDriver={FromDriver} asked={Asked} landscape={Landscape} rotated={Rotated} printable={PrintW}x{PrintH} needs={Needs}x{NeedsH}",
                _config.PrinterId, _config.SpoolerName,
                e.PageBounds.Width, e.PageBounds.Height,
                e.PageSettings.PaperSize.PaperName,
                namedPaper is not null, _config.Orientation, e.PageSettings.Landscape, rotated,
                availWidth, availHeight,
                DeliveryNoteTextLayout.WidthHundredths, DeliveryNoteTextLayout.HeightHundredths);

            var fit = FitScale(
                DeliveryNoteTextLayout.WidthHundredths, DeliveryNoteTextLayout.HeightHundredths,
                availWidth - offsetX, availHeight - offsetY);

            if (fit < 0.999)
                _logger.LogInformation(
                    "AvaloniaSlipPrinter [{Id}]: the form is {Needs} across on a {Available} page, so it was drawn at {Scale:P0}. A wider Paper Size prints it larger.",
                    _config.PrinterId, DeliveryNoteTextLayout.WidthHundredths, availWidth, fit);

            if (fit < 0.6)
                _logger.LogWarning(
                    "AvaloniaSlipPrinter [{Id}]: {Scale:P0} leaves the Surat Jalan barely legible — set Orientation to Landscape, or load a wider form.",
                    _config.PrinterId, fit);
            // The translate is applied before the scale, so the margin is not shrunk along with
            // the form.
            g.TranslateTransform(offsetX, offsetY);
            if (fit < 0.999) g.ScaleTransform((float)fit, (float)fit);
            DeliveryNoteTextLayout.Draw(g, data, logo, barcode);

            e.HasMorePages = false;
        };

        doc.Print();
    }

    private static Bitmap? ImageFrom(byte[]? png)
    {
        if (png is null || png.Length == 0) return null;
        try
        {
            using var ms = new MemoryStream(png);
            using var decoded = new Bitmap(ms);
            // The image is copied so it does not depend on the MemoryStream, which GDI+ needs kept
            // open for the life of a stream-loaded Bitmap. A corrupt image gives null instead of
            // throwing.
            return new Bitmap(decoded);
        }
        catch { return null; }
    }

    /// <summary>A real barcode built from the slip's own ticket number (Code128B).</summary>
    private static Bitmap? BarcodeImage(string value)
    {
        var bars = Code128.Encode(value);
        // A value Code128 cannot encode gives no bars, so the form is drawn without a barcode.
        if (bars.Count == 0) return null;
        // Wide enough to scan comfortably; the Graphics scale stretches it to print width.
        var bmp = new Bitmap(bars.Sum() * 2, 60);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        var x = 0; var bar = true;
        foreach (var w in bars)
        {
            if (bar) g.FillRectangle(Brushes.Black, x, 0, w * 2, 60);
            x += w * 2;
            bar = !bar;
        }
        return bmp;
    }

    private PlainSlipControl PlainSlip(WeighmentSlipData data, PrintDocType docType)
    {
        // A document type without a spooler form prints its thermal layout as text.
        var chars = EscPosBuilder.CharsPerLineFor(_config.PaperWidthMm);
        var text = EscPosBuilder.BuildText(
            data, docType, chars,
            PrintTextScale.NamedSizeFor(_config.Type, PrintTextScale.PercentOf(_config)));

        // An empty result means no layout exists for this type, so the method throws instead of
        // printing a blank slip.
        if (text.Length == 0)
            throw new NotSupportedException(
                $"No layout for {docType} on printer '{_config.PrinterId}' — neither a spooler form " +
                $"nor a thermal one. Add it to EscPosBuilder.");

        _logger.LogInformation(
            "AvaloniaSlipPrinter [{Id}]: {DocType} has no spooler form, printing its thermal layout as text at {Chars} characters a line.",
            _config.PrinterId, docType, chars);

        var control = new PlainSlipControl { DataContext = data };
        control.SetSlipText(text, chars);
        return control;
    }

    private void PrintOnUiThread(WeighmentSlipData data, PrintDocType docType)
    {
        var isDeliveryNote = PrintDocTypeLabels.IsDeliveryNote(docType);

        if (_config.RenderMode == PrintRenderMode.Text && isDeliveryNote)
        {
            PrintAsText(data, docType);
            return;
        }

        // ---- 1. Pick the right Avalonia visual ------------------------------------
        var control = docType switch
        {
            PrintDocType.LoyaltyQr => (Avalonia.Controls.Control)new LoyaltyQrControl { DataContext = data },
            // Tiket Buang Sampah.
            PrintDocType.Seal => new SealControl { DataContext = data },

            // Tanda Terima Tagihan — a Surat Pengantar with a charge block.
            PrintDocType.Charge when data.Charge is not null => new ChargeControl { DataContext = data },

            PrintDocType.DeliveryNoteBridalia => new DeliveryNoteBridaliaControl { DataContext = data },
            PrintDocType.DeliveryNote => new DeliveryNoteControl { DataContext = data },
            PrintDocType.WeighSlip => new WeighSlipControl { DataContext = data },
            PrintDocType.LoadSlip => new LoadSlipControl { DataContext = data },

            // The detachable paper set — four forms, one per copy. Each control draws
            // its form and drops its own copy's rows, so the shared payload and both
            // paths (spooler PNG here, thermal ESC/POS in EscPosBuilder) stay the
            // single source of truth.
            PrintDocType.DetachPhase1In or PrintDocType.DetachPhase1Out or PrintDocType.DetachPhase2In
                or PrintDocType.DetachPhase2Out =>
                new DetachSlipControl { DataContext = data, DocType = docType },

            _ => PlainSlip(data, docType),
        };

        // ---- 2. Render off-screen -------------------------------------------------
        // A4 landscape for the delivery note, the receipt width for everything else
        // (80 mm roll by default, configurable via PaperWidthMm).
        var artWidth = isDeliveryNote ? DeliveryNoteWidthDip : ReceiptWidthDip;

        // Hold the control at exactly the width the art is drawn at, so the height
        // re-measured below is the height the printed art actually has.
        if (!isDeliveryNote)
            control.Width = artWidth;

        // The host window is created at the FINAL size and positioned off-screen. A
        // Window whose layout never runs leaves a TemplatedControl's content unmeasured,
        // so the receipt renders to a single uninitialised pixel. Do not shrink this
        // back to 0×0.
        // For a receipt the height is provisional — only its WIDTH matters for measurement,
        // and the real height is re-measured at that width below. For the Surat Jalan, the
        // height IS the page, so the window is created at the size the form will print at.
        var window = new Avalonia.Controls.Window
        {
            Content = control,
            Width = artWidth,
            Height = isDeliveryNote ? DeliveryNoteHeightDip : ProvisionalReceiptHeightDip,
            SystemDecorations = Avalonia.Controls.SystemDecorations.None,
            ShowInTaskbar = false,
            Position = new Avalonia.PixelPoint(-32000, -32000),
        };

        byte[] pngBytes;
        try
        {
            window.Show();                          // realise the window off-screen
            control.ApplyTemplate();                // MANDATORY before Measure — see class doc
            // Applied after the template because that is when the TextBlocks exist to reach.
            ApplyTypography(control);
            // A plain slip is fitted to the art width after typography is applied, so it takes any
            // scaled font into account.
            if (control is PlainSlipControl plain)
                plain.FitToWidth(artWidth);

            double actualHeight;
            if (isDeliveryNote)
            {
                // Fixed page. Measure it at the width it will be drawn at and keep that
                // height. An overflow is cut off the bottom, so check for it and say so.
                actualHeight = DeliveryNoteHeightDip;
                // The unbounded measure is only there to find the overflow for the warning. The
                // bounded measure that follows is the one the arrange uses.
                control.Measure(new Avalonia.Size(artWidth, double.PositiveInfinity));
                var wanted = control.DesiredSize.Height;
                // One DIP of tolerance keeps rounding in the measure from causing a false warning.
                if (wanted > actualHeight + 1)
                    _logger.LogWarning(
                        "AvaloniaSlipPrinter [{Id}]: the Surat Jalan needs {Wanted:F0} of the {Available:F0} it is given — the overflow is cut off the bottom.",
                        _config.PrinterId, wanted, actualHeight);

                // Measuring again at the page height replaces the unbounded DesiredSize, so
                // Arrange lays the form out within the page.
                control.Measure(new Avalonia.Size(artWidth, actualHeight));
            }
            else
            {
                // Two layout passes so the REAL height is measured at the REAL width:
                // Arrange + UpdateLayout lays it out at artWidth first, then the
                // unconstrained measure gives the height it needs.
                control.Measure(new Avalonia.Size(artWidth, ProvisionalReceiptHeightDip));
                control.Arrange(new Avalonia.Rect(new Avalonia.Size(artWidth, ProvisionalReceiptHeightDip)));
                control.UpdateLayout();
                control.Measure(new Avalonia.Size(artWidth, double.PositiveInfinity));
                // The height is rounded up so the bitmap never cuts off a fractional last line.
                actualHeight = Math.Ceiling(control.DesiredSize.Height);
            }

            // A control that measures zero high would give a zero-height bitmap, so the
            // provisional height is used instead.
            if (actualHeight < 1) actualHeight = ProvisionalReceiptHeightDip;

            var sizeToFit = new Avalonia.Size(artWidth, actualHeight);
            control.Arrange(new Avalonia.Rect(sizeToFit));
            control.UpdateLayout();

            const double scale = RenderDpi / 96.0;
            // The render scale is 200/96 ≈ 2.083 px per DIP. An 80 mm receipt is about 302.36 DIP,
            // which becomes 629 px wide. The cast truncates.
            var pixelSize = new Avalonia.PixelSize((int)(artWidth * scale), (int)(actualHeight * scale));
            using var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                pixelSize, new Avalonia.Vector(RenderDpi, RenderDpi));
            bmp.Render(control);
            using var ms = new MemoryStream();
            bmp.Save(ms);
            pngBytes = ms.ToArray();
            // Stamp a reprint onto the ART, not the page, so the saved file and what
            // the spooler prints agree about which tickets are copies.
            if (data.IsReprint) pngBytes = StampCopy(pngBytes, docType);
        }
        finally
        {
            // The control is detached before Close, so the window does not keep it as its content
            // after the render.
            window.Content = null;
            window.Close();
        }

        // ---- 3. Persist a copy ----------------------------------------------------
        var outputPath = string.IsNullOrWhiteSpace(_config.SaveToFilePath)
            ? DefaultOutputPath
            : _config.SaveToFilePath!;

        // CreateDirectory does nothing if the folder already exists, so this is safe to call on
        // every print.
        Directory.CreateDirectory(outputPath);
        var pngPath = Path.Combine(outputPath,
            $"{docType}_{data.WeighingNumber}_{data.PrintedAt:yyyyMMdd_HHmmss}.png"
                .Replace("/", "-").Replace("\\", "-"));

        File.WriteAllBytes(pngPath, pngBytes);

        // ---- 4. Send to the Windows spooler ---------------------------------------
        if (string.IsNullOrWhiteSpace(_config.SpoolerName))
        {
            _logger.LogWarning(
                "AvaloniaSlipPrinter [{Id}]: no SpoolerName configured — saved PNG only → {Path}",
                _config.PrinterId, pngPath);

            // A PNG in a profile directory that nobody looks at is indistinguishable
            // from a print that never happened. Put the slip in front of the operator.
            OpenForReview(pngPath);

            // Throwing rather than returning is deliberate: a return here would report
            // success while nothing was printed.
            throw new InvalidOperationException(
                $"Printer '{_config.PrinterId}' has no Windows spooler name configured; " +
                $"nothing was printed. The rendered page was saved to {pngPath}.");
        }

        using var gdiStream = new MemoryStream(pngBytes);
        using var gdiImage = new Bitmap(gdiStream);
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = _config.SpoolerName;
        doc.DocumentName = $"{docType} - {data.WeighingNumber}";
        // Zero margins leave the placement to the printable area and the configured offsets, so
        // the driver's default margins are not added on top.
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

        // ---- 5. Pin the PAGE SIZE to the form it was laid out for ------------------
        // PrintDocument's default page is the printer's default paper. The configured
        // paper name is tried first, and a size that is not in the driver is dropped
        // rather than invented. Failing that, the Surat Jalan uses the driver's A4 and a
        // receipt uses its rendered size.
        var namedPaper = FindPaperSizeByName(doc.PrinterSettings, _config.PaperName);
        // The delivery note is laid out on A4.
        var standardPaper = isDeliveryNote
            ? FindPaperSize(doc.PrinterSettings, PaperKind.A4)
            : null;

        doc.DefaultPageSettings.PaperSize =
            namedPaper
            ?? standardPaper
            ?? (isDeliveryNote
                ? new PaperSize("A4", 827, 1169)     // 210 × 297 mm, in hundredths of an inch
                : new PaperSize(
                    "Receipt",
                    (int)Math.Round(gdiImage.Width / RenderDpi * 100.0),
                    (int)Math.Round(gdiImage.Height / RenderDpi * 100.0)));

        // Reported, not assumed: the page is this size only when the spooler kept it.
        var paperFromDriver = namedPaper is not null || standardPaper is not null;

        // Orientation. Asking for landscape makes the page match the Surat Jalan; other
        // forms follow the configured orientation or stay portrait.
        var wantsLandscape = WantsLandscape(_config.Orientation, isDeliveryNote);

        doc.DefaultPageSettings.Landscape = wantsLandscape;
        // The same pairing as the text path: the default page and each per-page query both get the
        // same orientation.
        doc.QueryPageSettings += (_, e) => e.PageSettings.Landscape = wantsLandscape;

        // ---- 6. WYSIWYG placement --------------------------------------------------
        // The usable area is asked for, not assumed, and the bitmap is resized to that
        // many device pixels before printing, so 1 rendered pixel is 1 printed pixel.
        var rotated = false;

        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            _logger.LogDebug(
                "AvaloniaSlipPrinter [{Id}]: bitmap={BmpW}x{BmpH}px dpi={DpiX}x{DpiY} page={PageW}x{PageH}(1/100in) paper='{Paper}' {PaperW}x{PaperH}(1/100in) kind={Kind} fromDriver={FromDriver} asked='{Asked}' orientation={Orientation} wantLandscape={Want} landscape={Landscape} printable={PrintW}x{PrintH} hardMargin={HardX}x{HardY} pageUnit={PageUnit} clip={ClipW}x{ClipH}",
                _config.PrinterId,
                gdiImage.Width, gdiImage.Height, g.DpiX, g.DpiY,
                e.PageBounds.Width, e.PageBounds.Height,
                e.PageSettings.PaperSize.PaperName,
                e.PageSettings.PaperSize.Width, e.PageSettings.PaperSize.Height,
                e.PageSettings.PaperSize.Kind, paperFromDriver,
                string.IsNullOrWhiteSpace(_config.PaperName) ? "(as designed)" : _config.PaperName,
                _config.Orientation, wantsLandscape, e.PageSettings.Landscape,
                e.PageSettings.PrintableArea.Width, e.PageSettings.PrintableArea.Height,
                e.PageSettings.HardMarginX, e.PageSettings.HardMarginY,
                g.PageUnit, g.VisibleClipBounds.Width, g.VisibleClipBounds.Height);

            // Only when the page will not be turned: portrait while Landscape was asked
            // for. Turning the art instead gets the same result.
            var (availWidth, availHeight) = PrintableHundredths(e);
            // The rotated flag stops a second PrintPage call from turning the image again, because
            // RotateFlip changes gdiImage itself and the change carries over between calls.
            if (!rotated && wantsLandscape && ShouldRotate(gdiImage.Width, gdiImage.Height, availWidth, availHeight))
            {
                gdiImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                rotated = true;
                _logger.LogInformation(
                    "AvaloniaSlipPrinter [{Id}]: the driver kept the page portrait, so the form was turned here instead.",
                    _config.PrinterId);
            }

            // Target size in device pixels, from the Graphics RESOLUTION.
            var targetW = (int)Math.Round(gdiImage.Width / RenderDpi * g.DpiX);
            // Bitmap pixels at RenderDpi become device pixels at the printer's DPI. For example,
            // 630 px at 200 DPI on a 600 DPI device gives 1890 device pixels, which is the same
            // 3.15 inches.
            var targetH = (int)Math.Round(gdiImage.Height / RenderDpi * g.DpiY);

            // The configured margins, in device pixels.
            var offsetX = SlipTypography.MarginPixels(_config.LeftMarginMm, g.DpiX);
            var offsetY = SlipTypography.MarginPixels(_config.TopMarginMm, g.DpiY);

            // The printable area in device pixels, less the margins.
            var roomW = (int)Math.Floor(availWidth / 100.0 * g.DpiX) - offsetX;
            var roomH = (int)Math.Floor(availHeight / 100.0 * g.DpiY) - offsetY;

            // If the form is larger than the page, resize the form to fit the PAGE.
            // Nothing is scaled unless there is genuinely too much of it.
            var fit = Math.Min(1.0, Math.Min((double)roomW / targetW, (double)roomH / targetH));
            // The clamp to 1 keeps a very small printable area from producing a zero-sized bitmap,
            // which the Bitmap constructor would reject.
            targetW = Math.Max(1, (int)(targetW * fit));
            targetH = Math.Max(1, (int)(targetH * fit));

            // Surface the assumptions, because each of them has bitten.
            var concerns = new List<string>();
            if (!paperFromDriver)
                concerns.Add($"paper '{e.PageSettings.PaperSize.PaperName}' is not one this driver " +
                             "publishes, so it may be substituted — choose one under Paper Size");
            if (fit < 0.999)
                concerns.Add($"the form was shrunk to {fit * 100:F0}% to fit the printable area");
            if (wantsLandscape && rotated)
                concerns.Add("the page came back portrait, so the form was turned here");
            // This check runs after any rotation, so it only fires when the art is still wider
            // than tall on a portrait page, meaning the turn above was skipped.
            if (wantsLandscape
                && ShouldRotate(gdiImage.Width, gdiImage.Height, availWidth, availHeight)
                && !rotated)
                concerns.Add("landscape was asked for and the page is still portrait");

            if (concerns.Count > 0)
                _logger.LogInformation(
                    "AvaloniaSlipPrinter [{Id}]: {DocType} on '{Spooler}' — {Concerns}",
                    _config.PrinterId, docType, _config.SpoolerName, string.Join("; ", concerns));

            // Scale the SOURCE, not the output: the Graphics then only ever draws the
            // finished image 1:1, which keeps barcodes and QR codes crisp.
            using var fitted = new Bitmap(gdiImage, targetW, targetH);
            // The resolution matches the device so that DrawImageUnscaled in pixel units places
            // the image 1:1, with no resampling by GDI+.
            fitted.SetResolution(g.DpiX, g.DpiY);

            // The offsets and target sizes are in device pixels, so the page unit has to be Pixel
            // for them to land where they were calculated.
            g.PageUnit = GraphicsUnit.Pixel;
            g.DrawImageUnscaled(fitted, offsetX, offsetY);

            e.HasMorePages = false;
        };

        doc.Print();
        _logger.LogInformation(
            "AvaloniaSlipPrinter [{Id}]: printed {DocType} {Number} on '{Printer}' (png: {Png})",
            _config.PrinterId, docType, data.WeighingNumber, _config.SpoolerName, pngPath);
    }

    /// <summary>
    /// The drawing area reported as WIDTH and HEIGHT in hundredths of an inch.
    ///
    /// Falls back to the page bounds when the driver reports no printable area. When
    /// Landscape is set but the area still comes back portrait, width and height are
    /// swapped so the result follows the requested orientation.
    /// </summary>
    private static (float Width, float Height) PrintableHundredths(PrintPageEventArgs e)
    {
        var a = e.PageSettings.PrintableArea;
        // A zero printable area falls back to the page bounds, so FitScale and the room
        // calculations never divide by an empty area.
        var width  = a.Width  > 0 ? a.Width  : e.PageBounds.Width;
        var height = a.Height > 0 ? a.Height : e.PageBounds.Height;

        // Some drivers report the printable area unrotated after Landscape is accepted. Swapping
        // the values keeps width as the long side, so fit and rotation see the turned page.
        return e.PageSettings.Landscape && width < height
            ? (width: height, height: width) : (width, height);
    }

    /// <summary>Whether the content should be turned 90° onto a landscape page.</summary>
    public static bool ShouldRotate(int artWidth, int artHeight, float pageWidth, float pageHeight)
        => artWidth > artHeight && pageHeight > pageWidth;

    /// <summary>
    /// What Landscape should be requested as, for the text path.
    /// Explicit choices win.
    /// </summary>
    /// <returns>Null to leave the driver's default in place.</returns>
    public static bool? TextModeLandscape(PrintOrientation orientation)
    {
        return orientation switch
        {
            PrintOrientation.Portrait  => false,
            PrintOrientation.Landscape => true,
            _ => null,
        };
    }

    /// <summary>
    /// How far to shrink a form so it fits inside the area it will be printed into, as a
    /// factor of 1 — 1 means no shrink. Pure, so the whole decision is testable without a
    /// page or a printer.
    /// </summary>
    /// <remarks>
    /// Degenerate inputs mean nothing is scaled, not that the page is crushed flat.
    /// </remarks>
    public static double FitScale(int needWidth, int needHeight, double availWidth, double availHeight)
    {
        // Zero or negative sizes return 1, so a driver that reports no printable area leaves the
        // form at full size instead of shrinking it to nothing.
        if (needWidth <= 0 || needHeight <= 0 || availWidth <= 0 || availHeight <= 0)
            return 1;
        return Math.Min(1, Math.Min(availWidth / needWidth, availHeight / needHeight));
    }

    /// <summary>
    /// What Landscape should be requested as, for a given usage.
    ///
    /// Explicit choices win. Otherwise the Surat Jalan, which is laid out landscape, asks
    /// for a landscape page and every other form stays portrait.
    /// </summary>
    /// <param name="orientation">What the administrator asked for.</param>
    /// <param name="isDeliveryNote">Whether this is the landscape-shaped form.</param>
    public static bool WantsLandscape(PrintOrientation orientation, bool isDeliveryNote)
        => orientation switch
        {
            PrintOrientation.Portrait  => false,
            PrintOrientation.Landscape => true,
            _ => isDeliveryNote,   // Auto: the form decides
        };

    /// <summary>
    /// Finds a paper size in <b>this driver's own list</b> by its human-readable name.
    ///
    /// Match exactly (ignoring case) or return null, and let the caller fall through to
    /// whatever does work — in practice the form's own rendered size.
    /// </summary>
    public static PaperSize? FindPaperSizeByName(PrinterSettings settings, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;

        foreach (PaperSize candidate in settings.PaperSizes)
            if (string.Equals(candidate.PaperName, name.Trim(), StringComparison.OrdinalIgnoreCase))
                return candidate;

        return null;
    }

    private static PaperSize? FindPaperSize(PrinterSettings settings, PaperKind kind)
    {
        foreach (PaperSize size in settings.PaperSizes)
            if (size.Kind == kind) return size;

        return null;
    }

    // ---------------------------------------------------------------------
    // Making an unprinted slip visible
    // ---------------------------------------------------------------------

    /// <summary>
    /// Opens a rendered page in the shell, for when it cannot be printed.
    ///
    /// <para><b>.html and not .png.</b> Image viewers fit the whole image to the available
    /// area, which shows a narrow slip as a tiny stamp in one corner. Opening a .html hands
    /// the file to the default browser instead, where the page below sizes the image to the
    /// window, never above it.</para>
    ///
    /// <para>This runs solely when no spooler is configured; where there is no desktop
    /// shell the file is kept and nothing opens.</para>
    /// </summary>
    private void OpenForReview(string pngPath)
    {
        var target = pngPath;

        try
        {
            // If the wrapper cannot be written, target stays as the PNG, so the raw image still
            // opens.
            target = WriteFitToWindowWrapper(pngPath);
        }
        catch (Exception ex)
        {
            // The raw PNG is still a better result than nothing, so this is not fatal.
            _logger.LogWarning(ex, "AvaloniaSlipPrinter [{Id}]: could not write the preview wrapper for {Path}", _config.PrinterId, pngPath);
        }

        try
        {
            using var process = new Process();
            // UseShellExecute passes the file to its associated application. Without it, a .html
            // or .png could not be started.
            process.StartInfo = new ProcessStartInfo(target) { UseShellExecute = true };
            process.Start();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AvaloniaSlipPrinter [{Id}]: could not open {Path} for review", _config.PrinterId, target);
        }
    }

    /// <summary>
    /// Overlays <c>COPY</c> on a finished page.
    ///
    /// <para>It is stamped into the art, which the preview, the saved file and the spooler
    /// all draw from, so a reprint is visible wherever the slip goes.</para>
    ///
    /// <para>Best-effort. A slip that prints without its stamp is less informative, but a
    /// failure here must not be what stops the slip printing.</para>
    /// </summary>
    private byte[] StampCopy(byte[] pngBytes, PrintDocType docType)
    {
        try
        {
            using var stream = new MemoryStream(pngBytes);
            using var bitmap = new Bitmap(stream);
            using var g = Graphics.FromImage(bitmap);

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // A4 delivery notes get a smaller stamp than receipts, so it does not cover the whole
            // form.
            var coverage = PrintDocTypeLabels.IsDeliveryNote(docType) ? 0.6f : 0.9f;

            // Measure at a fixed size and scale afterwards, so the stamp lands in the same
            // relative place whatever the page size.
            float em;
            // The text is measured at 100 pt and then scaled to em, which gives the same relative
            // size on a narrow receipt or a full A4 page.
            using (var probe = new Font("Arial", 100, FontStyle.Bold))
            {
                var measured = g.MeasureString("COPY", probe);
                em = CopyStampLayout.EmSizeFor(bitmap.Width, bitmap.Height, measured.Width, measured.Height, 100, coverage);
            }

            using var font = new Font("Arial", em, FontStyle.Bold);
            // An alpha of 0x26 is about 15% opacity, so the printed content stays readable beneath
            // the stamp.
            using var fill = new SolidBrush(Color.FromArgb(0x26, 0, 0, 0));
            using var ink = new Pen(Color.FromArgb(0x26, 0, 0, 0), em * 0.06f);

            var size = g.MeasureString("COPY", font);
            var (cx, cy) = CopyStampLayout.CentreFor(bitmap.Width, bitmap.Height, size.Width, size.Height, coverage);
            g.TranslateTransform(cx, cy);
            g.RotateTransform(CopyStampLayout.AngleDegrees);
            var origin = new RectangleF(-size.Width / 2, -size.Height / 2, size.Width, size.Height);
            g.DrawString("COPY", font, fill, origin.X, origin.Y);

            // The angle says "not the original", the box says it loudly enough that
            // nobody has to look closely.
            g.DrawRectangle(ink, origin.X, origin.Y, origin.Width, origin.Height);

            g.ResetTransform();
            using var output = new MemoryStream();
            bitmap.Save(output, ImageFormat.Png);
            return output.ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "AvaloniaSlipPrinter [{Id}]: could not stamp COPY — the reprint goes out unmarked.",
                _config.PrinterId);
            // On any failure the unstamped bytes are returned, so printing continues.
            return pngBytes;
        }
    }

    private static string WriteFitToWindowWrapper(string pngPath)
    {
        var htmlPath = Path.ChangeExtension(pngPath, ".html");
        var imageName = Path.GetFileName(pngPath);

        var html = $@"<!doctype html>
<meta charset=""utf-8"">
<title>{Path.GetFileNameWithoutExtension(pngPath)}</title>
<style>
  html, body {{ margin: 0; height: 100%; background: #525659; }}
  body {{ display: flex; align-items: center; justify-content: center; }}
  img {{ max-width: 100%; max-height: 100%; object-fit: contain; background: #fff; }}
</style>
<img src=""{imageName}"" alt="""">";

        File.WriteAllText(htmlPath, html);
        return htmlPath;
    }

    private static readonly string DefaultOutputPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SELVODOR.LMS.WeighbridgeDesktop", "PrintOutput");
}
