/*
 * Enumerates the scale link type and the serial parity, stop bit and handshake options.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum ScaleMode
{
    Tcp,
    Serial
}

public enum ScaleParity
{
    None,
    Odd,
    Even,
    Mark,
    Space
}

public enum ScaleStopBits
{
    One,
    Two,
    OnePointFive
}

public enum ScaleHandshake
{
    None,
    XOnXOff,
    RequestToSend,
    RequestToSendXOnXOff
}
