/*
 * Holds the editable state of one print output (document type, printer id, copies) and converts it
 * to and from both the local config contract and the line request payload. The parent rule view
 * model fills PrinterIdOptions and TestPrint after construction, because neither factory sets
 * them. A test print runs through the injected delegate, and its outcome lands in TestStatus and
 * TestFailed for the view to display.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

/// <summary>
/// UI state for one print output: the document to print, the printer id and the
/// number of copies. Serializes to the <see cref="PrintOutput"/> contract.
/// </summary>
public sealed partial class PrintOutputEditorViewModel : ObservableObject
{
    public IReadOnlyList<PrintDocType> DocTypeOptions { get; } = Enum.GetValues<PrintDocType>();

    /// <summary>
    /// Set by <see cref="PrintRoutingRuleEditorViewModel"/> (its <c>TestPrint</c>
    /// member) so this row can test-print without needing to know anything about
    /// how the job reaches the printer. Null until bound.
    /// </summary>
    public Func<PrintDocType, string, CancellationToken, Task<PrinterTestResult>>? TestPrint { get; set; }

    [ObservableProperty]
    private PrintDocType _docType = PrintDocType.WeighSlip;

    [ObservableProperty]
    private string _printerId = "";

    [ObservableProperty]
    private int _copies = 1;

    /// <summary>Printer ids offered in this row's combo.</summary>
    [ObservableProperty]
    private ObservableCollection<string> _printerIdOptions = [];

    /// <summary>
    /// Raising CanExecuteChanged here disables the test button while a test is running, because
    /// CanTestPrint reads this flag.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestPrintCommand))]
    private bool _isTesting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTestStatus))]
    private string _testStatus = "";

    /// <summary>
    /// TestStatusColor depends on this flag, so the view re-reads the colour whenever it flips.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TestStatusColor))]
    private bool _testFailed;

    public bool HasTestStatus => !string.IsNullOrEmpty(TestStatus);

    public string TestStatusColor => TestFailed ? "#C0392B" : "#0F7A4D";

    /// <summary>
    /// The CancellationToken parameter makes the generated TestPrintCommand cancellable, and
    /// cancelling surfaces as the OperationCanceledException caught below.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestPrint))]
    private async Task TestPrintAsync(CancellationToken ct)
    {
        // Both guards report through the status text instead of throwing, and they return before
        // IsTesting is set, so the button stays enabled.
        if (TestPrint is null)
        {
            SetStatus(failed: true, "Printer diagnostics are unavailable.");
            return;
        }
        if (string.IsNullOrWhiteSpace(PrinterId))
        {
            SetStatus(failed: true, "Choose a Printer ID for this print job first.");
            return;
        }

        // Set before the first await, so a second click during the send is already blocked by
        // CanTestPrint.
        IsTesting = true;
        SetStatus(failed: false, $"Sending a sample {DocType} to '{PrinterId}'…");
        try
        {
            var result = await TestPrint(DocType, PrinterId, ct);
            // A completed call can still report failure; Ok false shows the delegate's message in
            // the red colour.
            SetStatus(failed: !result.Ok, result.Message);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is reported in the success colour rather than as a failure.
            SetStatus(failed: false, "Test print cancelled.");
        }
        catch (Exception ex)
        {
            SetStatus(failed: true, ex.Message);
        }
        finally
        {
            // Re-enables the command on every exit path, including exceptions.
            IsTesting = false;
        }
    }

    private bool CanTestPrint() => !IsTesting;

    private void SetStatus(bool failed, string message)
    {
        // The flag is set first, so by the time TestStatus changes the colour already matches the
        // new message.
        TestFailed = failed;
        TestStatus = message;
    }

    public static PrintOutputEditorViewModel FromConfig(PrintOutput o) => new()
    {
        DocType = o.DocType,
        PrinterId = o.PrinterId,
        Copies = o.Copies,
    };

    /// <summary>Builds a row from the line's request payload.</summary>
    public static PrintOutputEditorViewModel FromDto(Core.Contracts.Dtos.LinePrintOutputPayload o) => new()
    {
        DocType = Enum.Parse<PrintDocType>(o.DocType, ignoreCase: true),
        PrinterId = o.PrinterId,
        Copies = o.Copies,
    };

    public PrintOutput ToConfig() => new()
    {
        DocType = DocType,
        PrinterId = PrinterId,
        Copies = Copies,
    };

    /// <summary>
    /// The enum name written here is exactly what FromDto parses back, so a payload round-trips to
    /// the same DocType.
    /// </summary>
    public Core.Contracts.Dtos.LinePrintOutputPayload ToRequestPayload() => new()
    {
        DocType = DocType.ToString(),
        PrinterId = PrinterId,
        Copies = Copies,
    };
}
