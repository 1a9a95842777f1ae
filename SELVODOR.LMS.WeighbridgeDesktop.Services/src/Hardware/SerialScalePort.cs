/*
 * Wraps a native serial COM port as a scale port. The constructor only builds the port from bridge
 * configuration, mapping the config's parity, stop-bit and handshake enums to System.IO.Ports
 * values; no data flows until Open is called. Each port notification reads all buffered text and
 * passes it on through DataReceived, while read exceptions and line errors become Faulted messages
 * instead.
 */
using System.IO.Ports;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// <see cref="IScalePort"/> over a native RS-232 COM port, with the port
/// settings taken from the bridge configuration.
/// </summary>
public sealed class SerialScalePort : IScalePort, IDisposable
{
    private readonly SerialPort _port;

    public event EventHandler<string>? DataReceived;
    public event EventHandler<string>? Faulted;

    public SerialScalePort(BridgeConfig config)
    {
        _port = new SerialPort(
            config.ScaleComPort,
            config.ScaleBaudRate,
            MapParity(config.ScaleParity),
            config.ScaleDataBits,
            MapStopBits(config.ScaleStopBits))
        {
            Handshake = MapHandshake(config.ScaleHandshake),
            ReadTimeout = config.ScaleReadTimeoutMs,
            WriteTimeout = config.ScaleWriteTimeoutMs,
            // Line-based reads cut the stream at the indicator's CRLF.
            NewLine = "\r\n",
        };
        _port.DataReceived += OnDataReceived;
        _port.ErrorReceived += OnErrorReceived;
    }

    public bool IsOpen => _port.IsOpen;

    public void Open() => _port.Open();

    public void Close()
    {
        // Skipping an already closed port lets Close be called more than once.
        if (_port.IsOpen) _port.Close();
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // The port can close between the event being queued and handled, so a late notification is
        // dropped rather than read.
        if (!_port.IsOpen) return;
        try
        {
            // ReadExisting returns whatever text is buffered, which may be part of a frame or
            // several frames; subscribers do the framing.
            var chunk = _port.ReadExisting();
            if (chunk.Length > 0) DataReceived?.Invoke(this, chunk);
        }
        catch (Exception ex)
        {
            // A read failure is reported as a message, not thrown, so it never escapes the port's
            // event thread.
            Faulted?.Invoke(this, ex.Message);
        }
    }

    private void OnErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
        // Parity/framing/overrun — surface it, don't swallow it.
        Faulted?.Invoke(this, e.EventType.ToString());
    }

    public void Dispose()
    {
        // Both handlers are unhooked before the port is disposed, so neither runs against a
        // disposed port.
        _port.DataReceived -= OnDataReceived;
        _port.ErrorReceived -= OnErrorReceived;
        _port.Dispose();
    }

    // ---- enum mapping ----

    private static Parity MapParity(ScaleParity p) => p switch
    {
        ScaleParity.Odd => Parity.Odd,
        ScaleParity.Even => Parity.Even,
        ScaleParity.Mark => Parity.Mark,
        ScaleParity.Space => Parity.Space,
        _ => Parity.None,
    };

    /// <summary>
    /// Unknown values fall back to one stop bit, just as parity and handshake fall back to None.
    /// </summary>
    private static StopBits MapStopBits(ScaleStopBits sb) => sb switch
    {
        ScaleStopBits.OnePointFive => StopBits.OnePointFive,
        ScaleStopBits.Two => StopBits.Two,
        _ => StopBits.One,
    };

    private static Handshake MapHandshake(ScaleHandshake hs) => hs switch
    {
        ScaleHandshake.RequestToSend => Handshake.RequestToSend,
        ScaleHandshake.XOnXOff => Handshake.XOnXOff,
        ScaleHandshake.RequestToSendXOnXOff => Handshake.RequestToSendXOnXOff,
        _ => Handshake.None,
    };
}
