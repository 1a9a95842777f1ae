/*
 * Models the single-record reply envelope: Meta carries status, code, message, correlation id and
 * optional paging; Data carries the payload.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api;

public sealed class LmsResponse<T>
{
    public ApiMeta Meta { get; init; } = new();
    public ApiData<T> Data { get; init; } = new();
}

public sealed class ApiMeta
{
    public string CorrelationId { get; init; } = string.Empty;
    public int Code { get; init; }
    public string Message { get; init; } = string.Empty;
    public string ExceptionMessage { get; init; } = string.Empty;
    public bool Status { get; init; }
    /// <summary>
    /// Null unless the reply includes paging.
    /// </summary>
    public ApiPagination? Pagination { get; init; }
}

public sealed class ApiPagination
{
    public int Page { get; init; }
    public int Limit { get; init; }
    /// <summary>
    /// Either count may be filled; with Total 0 and TotalRecord 42, ResolvedTotal gives 42.
    /// </summary>
    public int Total { get; init; }
    public int TotalRecord { get; init; }
    public int TotalPage { get; init; }

    /// <summary>Total when set, otherwise TotalRecord.</summary>
    public int ResolvedTotal => Total > 0 ? Total : TotalRecord;
}
