/*
 * Declares a single Post method that accepts an Action, with no implementation shown.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;

public interface IUiThreadDispatcher
{
    void Post(Action action);
}
