namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Api;

/// <summary>
/// Normalized API data slot: { "Record": { ... } }.
/// </summary>
public sealed class ApiData<T>
{
    /// <summary>
    /// Single record endpoints fill Record; Records holds a list when the reply carries one.
    /// </summary>
    public T Record { get; init; } = default!;
    public IReadOnlyList<T>? Records { get; init; }
}
