/*
 * Request data pairing an entry pass code with its PendingNetto amount.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed class AllocationProgressRequest
{
    public string EntryPassCode { get; init; } = string.Empty;
    public decimal PendingNetto { get; init; }
}
