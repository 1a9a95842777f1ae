/*
 * Pairs a viewing URL with its object key; both default to empty.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class FileViewUrlDto
{
    public string Url { get; init; } = string.Empty;
    public string ObjectKey { get; init; } = string.Empty;
}
