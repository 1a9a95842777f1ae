namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api;

/// <summary>
/// Envelope for list endpoints: { "Data": { "Record": [ ... ] }, "Meta": { ... } }.
/// </summary>
public sealed class LmsRecordListResponse<T>
{
    public ApiMeta Meta { get; init; } = new();
    public RecordListData<T> Data { get; init; } = new();
}

public sealed class RecordListData<T>
{
    /// <summary>
    /// Null when the reply has no Record array; callers treat that as no rows.
    /// </summary>
    public IReadOnlyList<T>? Record { get; init; }
}
