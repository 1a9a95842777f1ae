/*
 * Enumerates gate lanes and the styles for sending gate commands.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum GateArea
{
    In,
    Out,
    Weighing
}

public enum GateCommandMode
{
    PersistentWithAck,
    ConnectPerCommand
}
