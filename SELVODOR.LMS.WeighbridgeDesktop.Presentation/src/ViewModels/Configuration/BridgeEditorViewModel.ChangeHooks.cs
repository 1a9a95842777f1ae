/*
 * Partial change hooks refresh the parser-profile hint and copy a non-blank LMS base URL into the
 * alignment REST URL while that URL is blank.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

public sealed partial class BridgeEditorViewModel : ObservableObject
{
    partial void OnScaleParserProfileIdChanged(string value) => OnPropertyChanged(nameof(ScaleParserProfileHint));

    partial void OnLmsBaseUrlChanged(string value)
    {
        // An alignment URL that is already set is never overwritten, and a blank LMS URL is never
        // copied.
        if (string.IsNullOrWhiteSpace(AlignmentRestApiBaseUrl) && !string.IsNullOrWhiteSpace(value)) AlignmentRestApiBaseUrl = value;
    }
}
