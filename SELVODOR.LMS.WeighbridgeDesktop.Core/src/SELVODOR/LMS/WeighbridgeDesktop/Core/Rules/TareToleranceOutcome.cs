/*
 * Lists the possible results of a tare tolerance check, including when it cannot run.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Core.Rules;

public enum TareToleranceOutcome
{
    NoHistory,
    WithinTolerance,
    ApprovalRequired,
    CheckUnavailable
}
