/*
 * Holds KBS resend results: a class with weighing number, outcome, PpjNo and BookNo, and a record
 * with an accepted flag and a message.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

public sealed class KbsResendResultDto
{
    public string WeighingNumber { get; init; } = string.Empty;
    public string Outcome { get; init; } = string.Empty;
    public string PpjNo { get; init; } = string.Empty;
    public string BookNo { get; init; } = string.Empty;
}

public sealed record KbsResendResult(bool Accepted, string Message);
