namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// Any of the three image fields may be null. MinConfidence stays null unless the caller sets its
/// own threshold.
/// </summary>
public sealed class PlateRecognitionRequest
{
    // Raw base64-encoded image (no data-uri prefix). When null, server may forward
    // a snapshot URL to vendor LPR or fall back to its simulator.
    public string? ImageBase64 { get; init; }
    public string? SnapshotUrl { get; init; }
    public string? ExpectedPlate { get; init; }
    public double? MinConfidence { get; init; }
}
