/*
 * Declares open and close gate tests that each take a bridge config and return a result.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public interface IGateTester
{
    Task<GateTestResult> TestOpenAsync(BridgeConfig config, CancellationToken ct = default);
    Task<GateTestResult> TestCloseAsync(BridgeConfig config, CancellationToken ct = default);
}
