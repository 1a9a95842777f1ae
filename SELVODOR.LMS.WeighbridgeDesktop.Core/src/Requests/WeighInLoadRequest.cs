namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Requests;

public sealed class WeighInLoadRequest
{
    /// <summary>
    /// Defaults to true. Set it false to load without asking the server to write a new loyalty
    /// identifier.
    /// </summary>
    public string EntryPassCode { get; init; } = string.Empty;

    /// <summary>Server-side flag — true asks the API to write a fresh ecoinPackGuid into the loyalty QR payload.</summary>
    public bool CreateIfMissing { get; init; } = true;
}
