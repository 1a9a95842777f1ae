/*
 * Holds the editable state of one print-routing rule, a transaction flow plus a gate-area stage
 * together with its list of output rows, and converts it to and from config and request payloads.
 * The parent supplies PrinterIdOptions and a test-print delegate, and this class hands both down
 * to each output row. When the delegate is handed down, it is wrapped so the rule's flow and stage
 * are added at call time. Rows added through AddOutput receive the current options and delegate
 * immediately.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

/// <summary>
/// UI state for one print-routing rule: which transaction flow (line) + gate area
/// the rule serves, and the outputs it prints to. Serializes to the
/// <see cref="PrintRoutingRule"/> contract.
/// </summary>
public sealed partial class PrintRoutingRuleEditorViewModel : ObservableObject
{
    public IReadOnlyList<PrintTransactionFlow> TransactionFlowOptions { get; } =
        Enum.GetValues<PrintTransactionFlow>();

    public IReadOnlyList<PrintStage> StageOptions { get; } = Enum.GetValues<PrintStage>();

    [ObservableProperty]
    private PrintTransactionFlow _transactionFlow = PrintTransactionFlow.Inbound;

    [ObservableProperty]
    private PrintStage _stage = PrintStage.WbIn;

    /// <summary>True when another rule already claims the same flow+stage.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DuplicateMessage))]
    private bool _isDuplicate;

    public ObservableCollection<PrintOutputEditorViewModel> Outputs { get; } = [];

    /// <summary>
    /// The printers known to this line (driven by the parent view model as the
    /// operator types printer ids). Flows down to every output row's combo.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _printerIdOptions;

    // Lets a row test a printer without knowing anything about the transport.
    private Func<PrintTransactionFlow, PrintStage, PrintDocType, string, CancellationToken,
                 Task<PrinterTestResult>>? _testPrint;

    /// <summary>
    /// The setter rebinds every existing row, so rows created by FromConfig or FromDto before the
    /// delegate arrived get it too; later rows are bound in AddOutput.
    /// </summary>
    public Func<PrintTransactionFlow, PrintStage, PrintDocType, string, CancellationToken, Task<PrinterTestResult>>? TestPrint
    {
        get => _testPrint;
        set
        {
            _testPrint = value;
            foreach (var output in Outputs)
            {
                BindTestPrint(output);
            }
        }
    }

    private void BindTestPrint(PrintOutputEditorViewModel output)
    {
        // The lambda reads TransactionFlow and Stage when it is invoked, not when it is bound, so
        // changing the rule's flow or stage after binding is reflected in the next test print
        // without rebinding.
        output.TestPrint = _testPrint is null
            ? null
            : (docType, printerId, ct) => _testPrint(TransactionFlow, Stage, docType, printerId, ct);
    }

    public string DuplicateMessage => IsDuplicate
        ? "Another rule already covers this Transaction Flow and Gate Area. Only the first one will print."
        : string.Empty;

    /// <summary>
    /// Output rows built here have no printer options yet; they receive them when the parent
    /// assigns PrinterIdOptions, which triggers OnPrinterIdOptionsChanged.
    /// </summary>
    public static PrintRoutingRuleEditorViewModel FromConfig(PrintRoutingRule r)
    {
        var vm = new PrintRoutingRuleEditorViewModel
        {
            TransactionFlow = r.TransactionFlow,
            Stage = r.Stage,
        };
        foreach (var output in r.Outputs)
        {
            vm.Outputs.Add(PrintOutputEditorViewModel.FromConfig(output));
        }
        return vm;
    }

    public static PrintRoutingRuleEditorViewModel FromDto(Core.Contracts.Dtos.LinePrintRoutingRulePayload r)
    {
        var vm = new PrintRoutingRuleEditorViewModel
        {
            TransactionFlow = PrintTransactionFlows.Parse(r.TransactionFlow),
            Stage = PrintStages.Parse(r.GateArea),
        };
        foreach (var output in r.Outputs)
        {
            vm.Outputs.Add(PrintOutputEditorViewModel.FromDto(output));
        }
        return vm;
    }

    public PrintRoutingRule ToConfig() => new()
    {
        TransactionFlow = TransactionFlow,
        Stage = Stage,
        Outputs = Outputs.Select(o => o.ToConfig()).ToList(),
    };

    public Core.Contracts.Dtos.LinePrintRoutingRulePayload ToRequestPayload() => new()
    {
        TransactionFlow = TransactionFlow.ToString(),
        GateArea = PrintStages.ToStoredValue(Stage),
        Outputs = Outputs.Select(output => output.ToRequestPayload()).ToList(),
    };

    [RelayCommand]
    private void AddOutput()
    {
        // The row shares this rule's collection instance instead of a copy, so printer ids the
        // parent adds later appear in the row's combo.
        var output = new PrintOutputEditorViewModel { PrinterIdOptions = PrinterIdOptions };
        BindTestPrint(output);
        Outputs.Add(output);
    }

    [RelayCommand]
    private void RemoveOutput(PrintOutputEditorViewModel output) => Outputs.Remove(output);

    /// <summary>
    /// Replacing the collection, not just editing it, must be pushed to every row, because each row
    /// holds its own reference to the old instance.
    /// </summary>
    partial void OnPrinterIdOptionsChanged(ObservableCollection<string> value)
    {
        foreach (var output in Outputs)
        {
            output.PrinterIdOptions = value;
        }
    }
}
