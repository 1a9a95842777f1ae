/*
 * Names the entry pass code and gate area for a gate pass.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed class GatePassRequest
{
    public string EntryPassCode { get; init; } = string.Empty;
    public string GateArea { get; init; } = string.Empty;
}
