/*
 * Holds the gate TCP endpoint, plus a gate test outcome with factories for success and failure.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public sealed class GateSettings
{
    public string TcpHost { get; set; } = "localhost";
    public int TcpPort { get; set; } = 5001;
}

public sealed record GateTestResult(bool Ok, string Message)
{
    public static GateTestResult Success(string message) => new(true, message);
    public static GateTestResult Fail(string message) => new(false, message);
}
