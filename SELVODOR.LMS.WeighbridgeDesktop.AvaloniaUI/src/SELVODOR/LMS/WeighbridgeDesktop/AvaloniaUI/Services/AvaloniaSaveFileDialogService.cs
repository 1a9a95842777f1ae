using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts;

namespace SELVODOR.LMS.WeighbridgeDesktop.AvaloniaUI.Services;

/// <summary>The system save dialog of the attached window, for a workbook; null when cancelled.</summary>
public sealed class AvaloniaSaveFileDialogService : ISaveFileDialogService
{
    public Task<string?> ShowAsync(string title, string suggestedFileName)
        => Dispatcher.UIThread.CheckAccess()
            ? ShowCoreAsync(title, suggestedFileName)
            : Dispatcher.UIThread.InvokeAsync(() => ShowCoreAsync(title, suggestedFileName));

    private static async Task<string?> ShowCoreAsync(string title, string suggestedFileName)
    {
        if (AvaloniaNotificationService.Owner is not { } owner) return null;
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = "xlsx",
            FileTypeChoices = [new FilePickerFileType("Excel workbook") { Patterns = ["*.xlsx"] }],
        });
        return file?.TryGetLocalPath();
    }
}
