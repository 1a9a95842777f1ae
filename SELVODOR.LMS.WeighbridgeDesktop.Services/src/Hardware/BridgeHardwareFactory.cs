using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Hardware;

/// <summary>
/// Builds one bridge's device readers from that bridge's OWN connection
/// settings. Knows nothing about UI or configuration storage — hand it configs,
/// get back ready-to-start hardware.
/// </summary>
public sealed class BridgeHardwareFactory
{
    private readonly IScaleProtocolParser _parser;
    private readonly ILoggerFactory _loggerFactory;
    private readonly string _lmsBaseUrl;
    private readonly Func<string, string, CancellationToken, Task<bool?>>? _askLmsStable;

    /// <summary>
    /// Serial readers keyed by port name (case-insensitive). A line whose port is
    /// already open is handed the existing reader, so one port has one reader.
    /// </summary>
    private readonly Dictionary<string, (SerialScaleReader Reader, BridgeConfig Config)> _serialByPort
        = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="askLmsStable">
    /// The line sensor's question for LMS:
    /// <c>(sensorId, warehouseCode, CancellationToken) → Task&lt;bool?&gt;</c>.
    /// Supplied by the host that owns the connection; may be null.
    /// See <see cref="RestLineSensorReader"/>.
    /// </param>
    public BridgeHardwareFactory(
        IScaleProtocolParser parser,
        ILoggerFactory loggerFactory,
        string? lmsBaseUrl = null,
        Func<string, string, CancellationToken, Task<bool?>>? askLmsStable = null)
    {
        _parser = parser;
        _loggerFactory = loggerFactory;
        // A null base URL becomes empty here, so the stability sensor below is always handed a
        // non-null string.
        _lmsBaseUrl = lmsBaseUrl ?? string.Empty;
        _askLmsStable = askLmsStable;
    }

    public BridgeInstance Create(BridgeConfig config)
    {
        // The scale is built first because the line sensor may ride its TCP stream. For a shared
        // serial port this may be another line's reader, not a new one.
        IScaleReader scale = CreateScale(config);

        TcpBarrierGate gate = new(
            config,
            _loggerFactory.CreateLogger<TcpBarrierGate>());
        IQrScanner scanner = CreateScanner(config);
        // The SAME id drives both the sensor and the stability gate below — it is
        // the one thing the two must agree on.
        string sensorId = WbmsSensorUrl.ResolveSensorId(
            config.AlignmentSensor?.DeviceId,
            areaLabel: config.GateArea.ToString(),
            config.WarehouseCode,
            config.LineNo);

        // Built after the sensor id is resolved, so the REST reader and the stability sensor get
        // the same id.
        ILineSensorReader lineSensor = CreateLineSensor(config, scale, sensorId);

        WbmsStabilitySensor stability = new(
            config.AlignmentSensor,
            _loggerFactory.CreateLogger<WbmsStabilitySensor>(),
            send: null,
            lmsBaseUrl: _lmsBaseUrl,
            sensorId: sensorId,
            warehouseCode: config.WarehouseCode);

        return new BridgeInstance(
            config, scale, gate, scanner, lineSensor, stability,
            _loggerFactory.CreateLogger<BridgeInstance>());
    }

    private IQrScanner CreateScanner(BridgeConfig config)
    {
        // Any mode other than TcpClient falls through to the listening scanner, which binds
        // ScannerBindIp instead of dialling ScannerHost.
        return config.ScannerMode == ScannerConnectionMode.Client
            ? new TcpClientQrScanner(
                config.ScannerHost,
                config.ScannerPort,
                config.ScannerEncoding,
                config.ScannerDelimiter,
                config.ScannerMaxFrameLength,
                config.ScannerFrameTimeoutMs,
                _loggerFactory.CreateLogger<TcpClientQrScanner>())
            : new TcpQrScanner(
                config.ScannerBindIp,
                config.ScannerPort,
                config.ScannerEncoding,
                config.ScannerDelimiter,
                config.ScannerMaxFrameLength,
                config.ScannerFrameTimeoutMs,
                _loggerFactory.CreateLogger<TcpQrScanner>());
    }

    private ILineSensorReader CreateLineSensor(
        BridgeConfig config, IScaleReader scale, string lmsSensorId)
    {
        // Modes not matched below, including Scale or ScaleToken over a serial scale, end in the
        // null reader after the switch.
        switch (config.AlignmentSensor.Mode)
        {
            // Only a TCP scale can carry the alignment tokens. A serial scale in these modes drops
            // to the null reader without a warning.
            case AlignmentSensorMode.SerialToken or AlignmentSensorMode.SerialTokenOrRestApi
                when scale is TcpScaleReader tcp:
                // The alignment verdict rides the one TCP stream this bridge
                // already reads.
                return new ScaleTokenLineSensorReader(
                    tcp,
                    config.ScaleAlignOkToken,
                    config.ScaleAlignNotOkToken,
                    _loggerFactory.CreateLogger<ScaleTokenLineSensorReader>());

            // The pattern order matters: this guarded case must stay above the bare Rest case, or
            // every REST line would take the warning path.
            case AlignmentSensorMode.RestApi when HasEndpoint(config.AlignmentSensor.RestApi):
                return new RestLineSensorReader(
                    config.AlignmentSensor.RestApi,
                    _loggerFactory.CreateLogger<RestLineSensorReader>(),
                    sensorId: lmsSensorId,
                    askLmsAuthenticated: _askLmsStable is null ? null
                        : (id, ct) => _askLmsStable(id, config.WarehouseCode, ct),
                    warehouseCode: config.WarehouseCode);
            // REST with no usable base URL is logged and degraded rather than thrown, so the line
            // still starts without a line sensor.
            case AlignmentSensorMode.RestApi:
                return NoRestEndpoint(config);
        }

        return new NullLineSensorReader();
    }

    /// <summary>
    /// The endpoint counts as usable only when AlignmentRestUrl.Root yields a root; a blank or
    /// unparseable base URL fails here.
    /// </summary>
    private static bool HasEndpoint(AlignmentRestApiConfig rest)
        => AlignmentRestUrl.Root(rest.BaseUrl) is not null;

    private ILineSensorReader NoRestEndpoint(BridgeConfig config)
    {
        _loggerFactory.CreateLogger<BridgeHardwareFactory>()
            .LogWarning(
                "Bridge {BridgeId} ({BridgeName}): alignment sensor is set to REST but has no "
                + "base URL — running without a line sensor. Set it in Configuration, or set "
                + "the sensor to None.",
                config.BridgeId, config.BridgeName);
        return new NullLineSensorReader();
    }

    /// <summary>
    /// Per-line parser when the line names a known indicator profile; otherwise
    /// the shared parser the host hands us. See <see cref="ScaleProtocolProfiles.For"/>.
    /// </summary>
    private IScaleProtocolParser ParserFor(BridgeConfig config)
        => ScaleProtocolProfiles.For(config.ScaleParserProfileId) ?? _parser;

    /// <summary>
    /// An unknown mode throws out of Create, and the exception escapes BridgeManager.Bridges. It is
    /// not caught by per-device start isolation.
    /// </summary>
    private IScaleReader CreateScale(BridgeConfig config) => config.ScaleMode switch
    {
        ScaleMode.Tcp => new TcpScaleReader(
            config.ScaleTcpHost,
            config.ScaleTcpPort,
            ParserFor(config),
            _loggerFactory.CreateLogger<TcpScaleReader>()),
        ScaleMode.Serial => SerialScaleFor(config),
        _ => throw new InvalidOperationException($"Unsupported ScaleMode: {config.ScaleMode}"),
    };

    /// <summary>
    /// Opens the port, or returns the reader that already has it.
    ///
    /// Why settings are logged when they disagree and never merged: the reader
    /// owns the port, so there is exactly one set of settings and a second line's
    /// differing ones cannot apply.
    /// </summary>
    private IScaleReader SerialScaleFor(BridgeConfig config)
    {
        // A null port is treated like a blank one. Trimming keeps " COM3" and "COM3" on the same
        // key, and the table ignores case as well.
        string port = (config.ScaleComPort ?? string.Empty).Trim();
        if (port.Length == 0)
        {
            // No port to own - nothing to key on and nothing to share. Kept out
            // of the table so a misconfigured line cannot park an empty-named
            // reader where a later, valid one would be handed it.
            return NewSerialReader(config);
        }

        // The first line to claim a port owns it. Every later line gets the owner's reader, built
        // with the owner's parser and serial settings.
        if (_serialByPort.TryGetValue(port, out (SerialScaleReader Reader, BridgeConfig Config) owner))
        {
            WarnIfSettingsDiffer(config, owner.Config, port);
            return owner.Reader;
        }

        SerialScaleReader reader = NewSerialReader(config);
        // The table lives as long as the factory. Building the same configs twice hands the second
        // build the readers from the first.
        _serialByPort[port] = (reader, config);
        return reader;
    }

    private SerialScaleReader NewSerialReader(BridgeConfig config) =>
        new(
            config,
            ParserFor(config),
            _loggerFactory.CreateLogger<SerialScaleReader>());

    private void WarnIfSettingsDiffer(BridgeConfig joining, BridgeConfig owner, string port)
    {
        ILogger<BridgeHardwareFactory> logger =
            _loggerFactory.CreateLogger<BridgeHardwareFactory>();

        // The parser profile is compared too: a shared reader parses with the owner's profile, so
        // a differing profile is just as ignored as a differing baud rate.
        bool settingsMatch =
            joining.ScaleBaudRate == owner.ScaleBaudRate
            && joining.ScaleParity == owner.ScaleParity
            && joining.ScaleDataBits == owner.ScaleDataBits
            && joining.ScaleStopBits == owner.ScaleStopBits
            && joining.ScaleHandshake == owner.ScaleHandshake
            && string.Equals(
                joining.ScaleParserProfileId, owner.ScaleParserProfileId,
                StringComparison.OrdinalIgnoreCase);

        if (settingsMatch)
        {
            logger.LogInformation(
                "Line '{Joining}' shares {Port} with line '{Owner}' — both read the same "
                + "indicator.",
                joining.BridgeName, port, owner.BridgeName);
            return;
        }

        // The message says which settings actually apply, since the joining line's own settings
        // are silently unused.
        logger.LogWarning(
            "Line '{Joining}' shares {Port} with line '{Owner}' but asks for different serial "
            + "settings. The port is read with '{Owner}' settings — {Baud} baud, {Parity}, "
            + "{DataBits} data bits, {StopBits} stop, {Handshake}, parser '{Parser}'.",
            joining.BridgeName, port, owner.BridgeName,
            owner.ScaleBaudRate, owner.ScaleParity, owner.ScaleDataBits,
            owner.ScaleStopBits, owner.ScaleHandshake, owner.ScaleParserProfileId);
    }
}
