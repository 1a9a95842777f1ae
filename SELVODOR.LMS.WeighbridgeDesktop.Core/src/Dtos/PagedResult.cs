namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

/// <summary>One page of a paged list, with the server's page, page size and total count.</summary>
public sealed class PagedResult<T>
{
    public List<T> Items { get; init; } = new();
    public int Page { get; init; }
    public int Limit { get; init; }
    public int Total { get; init; }

    /// <summary>Zero for an empty result or an unknown page size.</summary>
    public int TotalPages => Limit > 0 ? (Total + Limit - 1) / Limit : 0;
}
