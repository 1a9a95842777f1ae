using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Printing;

/// <summary>
/// A receipt or dot-matrix printer reached over raw TCP (<see cref="PrinterConfig.Ip"/>:
/// <see cref="PrinterConfig.Port"/>, usually 9100). Each print is one connection carrying one
/// ESC/POS job from <see cref="EscPosBuilder"/>; copies are the router's business.
/// </summary>
public sealed class NetworkEscPosPrinter : IPrinter
{
    /// <summary>The same connect budget as the printer test.</summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private readonly PrinterConfig _config;
    private readonly ILogger<NetworkEscPosPrinter> _logger;

    public NetworkEscPosPrinter(PrinterConfig config, ILogger<NetworkEscPosPrinter> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task PrintAsync(WeighmentSlipData data, PrintDocType docType, CancellationToken ct = default)
    {
        var chars = EscPosBuilder.CharsPerLineFor(_config.PaperWidthMm);
        var job = EscPosBuilder.Build(data, docType, chars,
            PrintTextScale.NamedSizeFor(_config.Type, PrintTextScale.PercentOf(_config)));
        // An empty job means no layout exists for this type; a blank slip is not printed.
        if (job.Length == 0)
            throw new NotSupportedException(
                $"No receipt layout for {docType} on printer '{_config.PrinterId}'. Add it to EscPosBuilder.");

        using var tcp = new TcpClient();
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connect.CancelAfter(ConnectTimeout);
            try
            {
                await tcp.ConnectAsync(_config.Ip, _config.Port, connect.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Printer '{_config.PrinterId}' at {_config.Ip}:{_config.Port} did not answer within {ConnectTimeout.TotalSeconds:N0} s.");
            }
        }

        var stream = tcp.GetStream();
        await stream.WriteAsync(job, ct);
        await stream.FlushAsync(ct);
        _logger.LogInformation("NetworkEscPosPrinter [{Id}]: sent {DocType} slip ({Bytes} bytes) → {Ip}:{Port}",
            _config.PrinterId, docType, job.Length, _config.Ip, _config.Port);
    }
}
