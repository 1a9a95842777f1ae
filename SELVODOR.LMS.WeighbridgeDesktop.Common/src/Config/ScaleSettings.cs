/*
 * Holds scale serial and TCP endpoints, defaulting to COM1 at 9600 and localhost:5000.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public sealed class ScaleSettings
{
    public string ComPort { get; set; } = "COM1";
    public int BaudRate { get; set; } = 9600;
    public string TcpHost { get; set; } = "localhost";
    public int TcpPort { get; set; } = 5000;
}
