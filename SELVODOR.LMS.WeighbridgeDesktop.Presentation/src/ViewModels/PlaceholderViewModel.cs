/*
 * Immutable view model that carries only a title, set once in the constructor.
 */
namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels;

public sealed class PlaceholderViewModel
{
    public string Title { get; }

    public PlaceholderViewModel(string title) => Title = title;
}
