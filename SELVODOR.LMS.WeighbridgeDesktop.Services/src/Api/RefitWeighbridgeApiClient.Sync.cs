/*
 * Covers hardware configuration, resending the KBS for a weighing, and reading, starting and
 * stopping sensor sessions. Config and session calls go through Unwrap and throw on a failed
 * status or an empty record. The resend returns the server's status and message instead, and the
 * sensor status read does not check the status at all.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Services.Api;

using SELVODOR.LMS.WeighbridgeDesktop.Common.Api;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed partial class RefitWeighbridgeApiClient
{
    public async Task<HardwareConfigDto> GetHardwareConfigAsync(int bridgeId, CancellationToken ct = default)
    {
        var response = await _refit.GetHardwareConfigAsync(bridgeId, ct);
        // Unwrap throws when the record is missing, so the returned config is never null.
        return Unwrap(response);
    }

    /// <summary>
    /// Meminta server mengirim ulang KBS. Status dan pesan server
    /// (termasuk penolakan) dikembalikan apa adanya tanpa melempar
    /// pengecualian.
    /// </summary>
    public async Task<KbsResendResult> ResendKbsAsync(Guid weighingId, CancellationToken ct = default)
    {
        var response = await _refit.ResendKbsAsync(weighingId, ct);
        // A missing message becomes an empty string, so the result always carries text.
        return new KbsResendResult(response.Meta.Status, response.Meta.Message ?? string.Empty);
    }

    /// <summary>
    /// Status mutakhir sensor di `sensorId` tanpa `warehouseCode`.
    /// </summary>
    public Task<SensorStatusDto?> GetSensorStatusAsync(string sensorId, CancellationToken ct = default) =>
        GetSensorStatusAsync(sensorId, null, ct);

    /// <summary>
    /// `warehouseCode` kosong dikirim sebagai null; selainnya dikirim
    /// setelah dipangkas.
    /// </summary>
    public async Task<SensorStatusDto?> GetSensorStatusAsync(string sensorId, string? warehouseCode, CancellationToken ct = default)
    {
        var warehouse = string.IsNullOrWhiteSpace(warehouseCode) ? null : warehouseCode.Trim();
        var response = await _refit.GetSensorStatusAsync(sensorId, warehouse, ct);
        // Meta.Status is not checked, so a failure without a record simply returns null.
        return response.Data?.Record;
    }

    public async Task<SensorStatusDto?> StartSensorSessionAsync(SensorEventRequest request, CancellationToken ct = default)
    {
        var response = await _refit.StartSensorSessionAsync(request, ct);
        // The return type is nullable, but Unwrap throws on a missing record, so this call does
        // not return null.
        return Unwrap(response);
    }

    public async Task<SensorStatusDto?> StopSensorSessionAsync(SensorEventRequest request, CancellationToken ct = default)
    {
        var response = await _refit.StopSensorSessionAsync(request, ct);
        // Same contract as the start call: a failed status or an empty record throws.
        return Unwrap(response);
    }
}
