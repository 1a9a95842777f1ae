namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

/// <summary>
/// Fast-path sibling of <see cref="WeighInLoadRequest"/> — body shape matches so the
/// desktop reuses the same DTO on both calls (lookup → fast details → load if needed).
/// </summary>
public sealed class WeighInLoadDetailsRequest
{
    /// <summary>
    /// Same body shape as WeighInLoadRequest, so one value can drive both calls.
    /// </summary>
    public string EntryPassCode { get; init; } = string.Empty;

    /// <summary>
    /// When false the server returns <c>loyaltyQrEligible = false</c> without running
    /// the loyalty match (saves a vendor round-trip during fast truck-in).
    /// </summary>
    public bool NeedsLoyaltyQr { get; init; } = true;
}
