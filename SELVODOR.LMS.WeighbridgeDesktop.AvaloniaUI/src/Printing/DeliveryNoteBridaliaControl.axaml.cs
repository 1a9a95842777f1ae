using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.Printing;

/// <summary>
/// Surat Jalan layout: kop dengan QR, meta, detail timbang &amp; tanda tangan.
/// </summary>
public partial class DeliveryNoteBridaliaControl : UserControl
{
    /// <summary>
    /// Must match the 92x92 size of QrImage in the XAML, so the rendered QR fills the box without
    /// rescaling.
    /// </summary>
    private const double QrBoxDip = 92;

    public DeliveryNoteBridaliaControl()
    {
        InitializeComponent();
        // Re-renders the QR whenever the slip changes; a missing or non-slip DataContext passes a
        // null weighing number.
        DataContextChanged += (_, _) =>
        {
            var weighingNumber = (DataContext as WeighmentSlipData)?.WeighingNumber;
            SlipQrRenderer.Render(this, nameof(QrImage), weighingNumber, QrBoxDip);
        };
    }
}
