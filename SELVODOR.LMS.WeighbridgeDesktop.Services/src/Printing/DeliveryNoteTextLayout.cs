/*
 * Draws a delivery note onto a caller-supplied Graphics at fixed coordinates. The logo and barcode
 * go at the top when present, then a centred title, and then label/value rows in a left and a
 * right column beside a tare/gross/net weight block. An optional address row and three signature
 * captions with blank or named signature lines follow. A running y cursor steps down the page
 * while the Row, Right and Weight helpers each draw a label followed by ": value". The width and
 * height properties are fixed numbers and are not measured from the drawing.
 */
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using System.Drawing;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// The Delivery Note's GDI drawing — text and graphics ONLY, so it measures and draws with nothing
/// but calls to <see cref="Graphics"/>.
/// </summary>
public static class DeliveryNoteTextLayout
{
    private const string Face = "Arial";
    private const int BodyFontSize = 12;
    private const int NettoFontSize = 16;

    private const int LabelX = 1;
    private const int ValueX = 130;
    private const int RightLabelX = 550;  // the Customer / Vessel columns
    private const int RightValueX = 650;
    private const int WeightLabelX = 600;
    private const int WeightTimeX = 650;
    private const int WeightValueX = 750;
    private const int TujuanWidth = 820;
    /// <summary>
    /// RowHeight is how far y moves for each row, and RowBox is the height of each text rectangle,
    /// so consecutive rows leave a 7-unit gap.
    /// </summary>
    private const int RowHeight = 30;
    private const int RowBox = 23;
    private const int SignatureLead = 70;
    private const int SignatureGap = 120;
    private const int SignAX = 1;
    private const int SignBX = 330;
    private const int SignCX = 660;
    /// <summary>
    /// This is drawn in a signature slot where no name is printed, leaving space between the
    /// parentheses for a handwritten signature.
    /// </summary>
    private const string BlankSignature = "(                                        )";
    private const int LogoWidth = 145;
    private const int LogoHeight = 94;
    private const int BodyTop = 102;
    private const int ValueInk = 300;

    /// <summary>
    /// <paramref name="logo"/> and <paramref name="barcode"/> are already decoded by the caller
    /// and are allowed to be null — a missing logo must never be what stops a weigh going out.
    /// </summary>
    public static void Draw(Graphics g, WeighmentSlipData d, Image? logo, Image? barcode)
    {
        // The fonts and formats are created on every call and disposed by using when Draw returns.
        using var normalFont = new Font(Face, BodyFontSize, FontStyle.Regular);
        using var boldFont = new Font(Face, BodyFontSize, FontStyle.Bold);
        using var underlinedFont = new Font(Face, BodyFontSize, FontStyle.Underline);
        using var nettoFont = new Font(Face, NettoFontSize, FontStyle.Bold);
        // NoClip lets text that overruns its rectangle still be drawn rather than cut off.
        using var leftFormat = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Near };
        using var centerFormat = new StringFormat(StringFormatFlags.NoClip) { Alignment = StringAlignment.Center };

        // These quality settings also govern how the logo and barcode are scaled by DrawImage
        // below.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        if (logo is not null)
        {
            // The logo is stretched into a fixed 145 by 94 box whatever its own aspect ratio.
            g.DrawImage(logo, 1, 1, LogoWidth, LogoHeight);
        }

        if (barcode is not null)
        {
            g.DrawImage(barcode, WeightLabelX, 15, 350, 65);
        }

        g.DrawString("SURAT JALAN", boldFont, Brushes.Black,
            new RectangleF(31, 60, 700, RowBox), centerFormat);

        // Each row adds RowHeight to y, so Weighing No. is drawn at 102, Tanggal at 132, Doc No.
        // at 162, the rule at 192 and Nama Barang at 222.
        int y = BodyTop;
        Row(g, y, "Weighing No.", d.WeighingNumber, normalFont, leftFormat);
        Right(g, y, "Customer", d.CargoOwner, normalFont, leftFormat);
        y += RowHeight;

        Row(g, y, "Tanggal", d.DateDisplay, normalFont, leftFormat);
        // With a consignee destination, that destination takes the right slot of this row without
        // a label and Vessel moves down to the Doc No. row. Without one, Vessel sits here and the
        // Doc No. row's right side stays empty.
        if (d.HasConsigneeDestination)
            g.DrawString("  " + d.ConsigneeDestination, normalFont, Brushes.Black,
                new RectangleF(RightValueX, y, 500, RowBox), leftFormat);
        else
            Right(g, y, "Vessel", d.Vessel, normalFont, leftFormat, boldFont);
        y += RowHeight;

        Row(g, y, "Doc No.", d.DocNoDisplay, normalFont, leftFormat);
        if (d.HasConsigneeDestination)
            Right(g, y, "Vessel", d.Vessel, normalFont, leftFormat, boldFont);
        y += RowHeight;

        // The separator is 130 underscores drawn in a 1250-wide box.
        g.DrawString(new string('_', 130), normalFont, Brushes.Black,
            new RectangleF(LabelX, y, 1250, RowBox), leftFormat);
        y += RowHeight;

        Row(g, y, "Nama Barang", d.ItemProduct, normalFont, leftFormat);
        // The weight block shares y with the left-column rows instead of taking rows of its own.
        Weight(g, y, "Tara", d.TareWeightAtDisplay, d.TareDisplayKg, normalFont, normalFont, leftFormat);
        y += RowHeight;

        Row(g, y, "Transporter", d.Transporter, normalFont, leftFormat);
        Weight(g, y, "Bruto", d.GrossWeightAtDisplay, d.GrossDisplayKg, normalFont, normalFont, leftFormat);
        y += RowHeight;

        Row(g, y, "No. Truck", d.TruckContainerNo, normalFont, leftFormat);
        // An empty time makes Weight print a bare colon, and the net value uses the larger bold
        // font.
        Weight(g, y, "Netto", string.Empty, d.NetDisplayKg, normalFont, nettoFont, leftFormat);
        y += RowHeight;

        Row(g, y, "Tujuan", d.ShipTo, normalFont, leftFormat, TujuanWidth, boldFont);
        y += RowHeight;

        // Without a shipping address, everything below moves up by one RowHeight.
        if (d.HasShippingAddress)
        {
            Row(g, y, "Alamat", d.Address, normalFont, leftFormat, TujuanWidth);
            y += RowHeight;
        }

        // Without an address, y reaches 342 after Tujuan, so the captions sit at 412 and the
        // signature lines at 532. With an address these become 442 and 562.
        y += SignatureLead;
        g.DrawString("Penerima", underlinedFont, Brushes.Black,
            new RectangleF(SignAX, y, 200, RowBox), leftFormat);
        g.DrawString("Sopir Truk", underlinedFont, Brushes.Black,
            new RectangleF(SignBX, y, 200, RowBox), leftFormat);
        g.DrawString("Petugas Timbangan", underlinedFont, Brushes.Black,
            new RectangleF(SignCX, y, 250, RowBox), leftFormat);

        y += SignatureGap;
        g.DrawString(BlankSignature, normalFont, Brushes.Black,
            new RectangleF(SignAX, y, 320, RowBox), leftFormat);
        // The test is on DriverName, but the text printed is DriverSignatureDisplay.
        g.DrawString(string.IsNullOrWhiteSpace(d.DriverName) ? BlankSignature : d.DriverSignatureDisplay,
            normalFont, Brushes.Black, new RectangleF(SignBX, y, 320, RowBox), leftFormat);
        g.DrawString(BlankSignature, normalFont, Brushes.Black,
            new RectangleF(SignCX, y, 320, RowBox), leftFormat);
    }

    public static int WidthHundredths => 1050;

    public static int HeightHundredths => 615;

    /// <summary>
    /// The ": " prefix is always added, so a null value prints just ": ".
    /// </summary>
    private static void Row(Graphics g, int y, string label, string? value, Font font, StringFormat format,
        int valueWidth = 500, Font? valueFont = null)
    {
        g.DrawString(label, font, Brushes.Black, new RectangleF(LabelX, y, 150, RowBox), format);
        g.DrawString(": " + value, valueFont ?? font, Brushes.Black,
            new RectangleF(ValueX, y, valueWidth, RowBox), format);
    }

    private static void Right(Graphics g, int y, string label, string? value, Font font, StringFormat format,
        Font? valueFont = null)
    {
        g.DrawString(label, font, Brushes.Black, new RectangleF(RightLabelX, y, 150, RowBox), format);
        g.DrawString(": " + value, valueFont ?? font, Brushes.Black,
            new RectangleF(RightValueX, y, 500, RowBox), format);
    }

    private static void Weight(Graphics g, int y, string label, string at, string? value,
        Font labelFont, Font valueFont, StringFormat format)
    {
        g.DrawString(label, labelFont, Brushes.Black, new RectangleF(WeightLabelX, y, 150, RowBox), format);
        // A blank time prints only ":", while any other value prints ": " followed by the time.
        g.DrawString(at.Length == 0 ? ":" : ": " + at, labelFont, Brushes.Black,
            new RectangleF(WeightTimeX, y, 500, RowBox), format);
        g.DrawString(": " + value, valueFont, Brushes.Black,
            new RectangleF(WeightValueX, y, 500, RowBox), format);
    }
}
