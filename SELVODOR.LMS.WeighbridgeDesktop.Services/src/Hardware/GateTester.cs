using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Exercises a bridge's barrier gate from the Configuration screen's Test button —
/// without ever starting the bridge.
///
/// <para>
/// A transient gate is built from the bridge's connection settings, connected,
/// sent one command, and disposed.
/// </para>
///
/// <para>
/// <b>Why no auto-close.</b> The test gate's open delay and auto-close are zeroed,
/// so only the explicit Close command closes it.
/// </para>
/// </summary>
public sealed class GateTester : IGateTester
{
    private readonly ILogger<TcpBarrierGate> _gateLogger;

    public GateTester(ILogger<TcpBarrierGate> gateLogger)
    {
        _gateLogger = gateLogger;
    }

    public Task<GateTestResult> TestOpenAsync(BridgeConfig config, CancellationToken ct = default) =>
        RunAsync(config, gate => gate.OpenAsync(ct), "open", ct);

    public Task<GateTestResult> TestCloseAsync(BridgeConfig config, CancellationToken ct = default) =>
        RunAsync(config, gate => gate.CloseAsync(ct), "close", ct);

    private async Task<GateTestResult> RunAsync(
        BridgeConfig config,
        Func<TcpBarrierGate, Task<bool>> command,
        string verb,
        CancellationToken ct)
    {
        // The null-conditional also covers a null config. After this check config is known
        // non-null for the rest of the method.
        if (string.IsNullOrWhiteSpace(config?.GateTcpHost))
        {
            return GateTestResult.Fail("Set the gate TCP host first.");
        }

        // Only zero and negative ports are rejected. Values above the TCP range are passed on
        // unchecked.
        if (config.GateTcpPort <= 0)
        {
            return GateTestResult.Fail("Set a valid gate TCP port first.");
        }

        // The probe copies only gate fields. Anything else the gate reads from its config keeps
        // its default.
        BridgeConfig probe = CloneWithoutAutoClose(config);
        TcpBarrierGate gate = new(probe, _gateLogger);

        try
        {
            // In fire-and-forget mode the connection wait is skipped, since the write alone is
            // what gets judged.
            bool fireAndForget = config.GateCommandMode == GateCommandMode.ConnectPerCommand;

            try
            {
                await gate.StartAsync(ct);

                // The wait bound comes from the original config. The probe carries the same value.
                if (!fireAndForget && !await WaitForConnectionAsync(gate, config.GateConnectTimeoutMs, ct))
                {
                    return GateTestResult.Fail(
                        $"No connection to {config.GateTcpHost}:{config.GateTcpPort} "
                        + $"within {config.GateConnectTimeoutMs} ms.");
                }

                bool sent = await command(gate);

                if (fireAndForget)
                {
                    // Write-only boards never speak back, so success here means
                    // the bytes went out — the operator must watch the barrier itself.
                    return sent
                        ? GateTestResult.Success(
                            $"{verb.ToUpperInvariant()} sent to {config.GateTcpHost}:{config.GateTcpPort}. "
                            + "Nothing answers in this mode — watch the barrier.")
                        : GateTestResult.Fail(
                            $"Could not send {verb.ToUpperInvariant()} to {config.GateTcpHost}:{config.GateTcpPort}.");
                }

                return sent
                    ? GateTestResult.Success($"Gate acknowledged {verb.ToUpperInvariant()}.")
                    : GateTestResult.Fail(
                        $"Connected, but the gate did not acknowledge {verb.ToUpperInvariant()} "
                        + $"within {config.GateAckTimeoutMs} ms.");
            }
            catch (OperationCanceledException)
            {
                return GateTestResult.Fail("Test cancelled.");
            }
            catch (Exception ex)
            {
                return GateTestResult.Fail(ex.Message);
            }
        }
        finally
        {
            // The outer finally disposes the gate on every return path, including the failure and
            // cancellation returns inside.
            await gate.DisposeAsync();
        }
    }

    /// <summary>
    /// The source bridge's gate connection fields, with the gate's open delay and
    /// auto-close zeroed. The real bridge config is never mutated.
    /// </summary>
    private static BridgeConfig CloneWithoutAutoClose(BridgeConfig source) => new()
    {
        GateTcpHost = source.GateTcpHost,
        GateTcpPort = source.GateTcpPort,
        GateCommandMode = source.GateCommandMode,
        GateConnectTimeoutMs = source.GateConnectTimeoutMs,
        GateAckTimeoutMs = source.GateAckTimeoutMs,
        GateOpenCommand = source.GateOpenCommand,
        GateCloseCommand = source.GateCloseCommand,
        GateOpenDelaySeconds = 0,
        GateAutoCloseSeconds = 0,
    };

    /// <summary>
    /// Poll the ACTUAL connection flag until it is set or the deadline passes, so
    /// <c>ConnectTimeoutMs</c> bounds the wait.
    /// </summary>
    private static async Task<bool> WaitForConnectionAsync(
        TcpBarrierGate gate, int timeoutMs, CancellationToken ct)
    {
        // At least 500 ms, plus 500 ms grace beyond the bound.
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(500, timeoutMs) + 500);

        while (DateTime.UtcNow < deadline)
        {
            if (gate.IsConnected)
            {
                return true;
            }

            // The 50 ms poll means a connection is noticed up to about 50 ms late. Cancellation
            // throws out of the delay.
            await Task.Delay(50, ct);
        }

        // One last check after the deadline catches a connection that landed during the final
        // delay.
        return gate.IsConnected;
    }
}
