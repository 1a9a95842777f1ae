using Avalonia.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Threading;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;

/// <summary>Runs view-model work on Avalonia's UI thread.</summary>
public sealed class AvaloniaUiThreadDispatcher : IUiThreadDispatcher
{
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
