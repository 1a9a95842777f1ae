namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// TCP server the weighbridge's USB QR scanners (TCP client-side by design —
/// the scanner dials the PC, not the reverse) connect to. A line can have
/// more than one scanner (e.g. ENTRY + EXIT): multiple can be connected at
/// once, and the warehouse config maps each connected socket's source IP to
/// a line code — see SELVODOR.LMS.WeighbridgeDesktop.Infrastructure's
/// <c>QrScanHardwareService</c> for the ip→line resolver it uses.
/// </summary>
public interface IQrScanner
{
    /// <summary>Raised with the scanned code for line-allowed scans.</summary>
    event EventHandler<string>? CodeScanned;
    /// <summary>
    /// With several scanners connected, this reports the combined state rather than one socket's
    /// state.
    /// </summary>
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>
    /// Raw, unfiltered arrival — subscribers (the line setup window's
    /// per-line "last scan" preview) see EVERY scan while ANY scanner is
    /// connected, unlike <see cref="CodeScanned"/> which only fires for
    /// line-allowed codes. Never consumed/dropped by multi-scanner routing
    /// or line filtering.
    /// </summary>
    event EventHandler<string>? RawReceived;

    /// <summary>
    /// True while at least one scanner socket is connected. Listening alone does not set it.
    /// </summary>
    bool IsConnected { get; }
    /// <summary>
    /// The listener can be bound while no scanner has dialled in yet.
    /// </summary>
    bool IsListening { get; }

    /// <summary>Host:port the scanner listener is bound to — null when not listening.</summary>
    string? Endpoint { get; }

    /// <summary>
    /// Binds the listener, after which scanners may connect and Endpoint becomes non-null.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    /// <summary>
    /// Unbinds the listener. Endpoint returns to null.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);
}
