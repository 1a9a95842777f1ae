/*
 * Chooses the server or client role for the scanner link.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

public enum ScannerConnectionMode
{
    Server,
    Client
}
