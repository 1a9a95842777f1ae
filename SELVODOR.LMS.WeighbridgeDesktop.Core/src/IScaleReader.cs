namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// A bridge's weighbridge indicator. <c>ScaleHardwareService</c> implements
/// it over FWT-200 TCPclient by default, or RediCom3000 RS232 (FTDI) when
/// <c>FKSWE_WEIGHBRIDGE_SCALE_DRIVER=redicom</c>; registered per bridge in
/// the DI container (Core stays free of the implementation).
/// </summary>
public interface IScaleReader
{
    /// <summary>
    /// Raised with each new indicator reading, stable or not. Check IsStable before confirming a
    /// weight.
    /// </summary>
    event EventHandler<decimal>? WeightChanged;
    event EventHandler<bool>? ConnectionStateChanged;

    /// <summary>
    /// The scale's own stability flag. With IStabilitySensor in use, confirming need not wait for
    /// it.
    /// </summary>
    bool IsStable { get; }
    bool IsConnected { get; }

    /// <summary>
    /// Connects the indicator. No WeightChanged events arrive before this.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);
    Task StopAsync(CancellationToken ct = default);
}
