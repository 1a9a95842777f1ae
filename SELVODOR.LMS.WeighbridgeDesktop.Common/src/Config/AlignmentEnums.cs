/*
 * Lists how alignment is read and how unknown or not-OK readings are handled.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum AlignmentFailSafe
{
    BlockWhenUnknownOrNotOk,
    AllowWhenUnknown,
    AlwaysAllow
}

public enum AlignmentSensorMode
{
    SerialToken,
    RestApi,
    SerialTokenOrRestApi,
    None
}
