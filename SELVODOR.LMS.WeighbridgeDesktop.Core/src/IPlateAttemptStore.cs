namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

/// <summary>
/// Persists the licence-plate attempt counter across app restarts so a crash or
/// forced close cannot reset the bypass prompt for the same pass.
/// </summary>
public interface IPlateAttemptStore
{
    int GetUsed(string key);

    int Increment(string key);

    void Reset(string key);

    /// <summary>
    /// Pass codes are trimmed and uppercased, so " ab1 " and "AB1" share a counter. The stage is
    /// used as given, and a null code keys as "|stage".
    /// </summary>
    public static string BuildKey(string entryPassCode, string stage) =>
        (entryPassCode ?? string.Empty).Trim().ToUpperInvariant() + "|" + stage;
}
