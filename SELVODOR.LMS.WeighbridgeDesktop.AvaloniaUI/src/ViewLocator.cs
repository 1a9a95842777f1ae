using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI;

/// <summary>
/// Finds a view model's view by name: Presentation.ViewModels.X.FooViewModel is shown by
/// AvaloniaUI.Views.X.FooView.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    private const string ViewModels = "SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.";
    private const string Views = "SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Views.";

    public static Type? ViewTypeFor(Type viewModelType)
    {
        var name = viewModelType.FullName;
        if (name is null || !name.StartsWith(ViewModels, StringComparison.Ordinal) || !name.EndsWith("ViewModel", StringComparison.Ordinal))
            return null;
        // Keeps the sub-namespace and cuts only the trailing "Model", so X.FooViewModel maps to
        // Views.X.FooView. The view is looked up in this assembly alone; a view type anywhere else
        // is not found.
        var viewName = Views + name[ViewModels.Length..^"Model".Length];
        return typeof(ViewLocator).Assembly.GetType(viewName);
    }

    /// <summary>
    /// A matched view must have a public parameterless constructor. Unmatched data shows a text
    /// block naming its type instead of throwing.
    /// </summary>
    public Control? Build(object? data)
        => data is not null && ViewTypeFor(data.GetType()) is { } viewType
            ? (Control)Activator.CreateInstance(viewType)!
            : new TextBlock { Text = "No view for " + data?.GetType().Name };

    public bool Match(object? data) => data is not null && ViewTypeFor(data.GetType()) is not null;
}
