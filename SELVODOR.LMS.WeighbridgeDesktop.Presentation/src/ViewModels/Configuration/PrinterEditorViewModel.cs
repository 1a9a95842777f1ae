/*
 * Holds the editable settings of one printer as observable fields for a settings form, along with
 * derived flags, combo-box option lists and two diagnostic commands. An instance is built from a
 * saved PrinterConfig or a downloaded LinePrinterPayload, edited through its bound properties, and
 * turned back into either shape by ToConfig or ToRequestPayload. Tester and PaperSizeLookup are
 * assigned by the caller after construction. Changing SpoolerName reloads the paper sizes through
 * the lookup. Both diagnostics share IsTesting, TestStatus and TestFailed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Config;
using SELVODOR.LMS.WeighbridgeDesktop.Common.Printing;
using SELVODOR.LMS.WeighbridgeDesktop.Core.Contracts.Dtos;

namespace SELVODOR.LMS.WeighbridgeDesktop.Presentation.ViewModels.Configuration;

/// <summary>One printer (a slip, report or ticket printer) being edited.</summary>
public sealed partial class PrinterEditorViewModel : ObservableObject
{
    /// <summary>The font the forms are designed in.</summary>
    public string DesignedFontFamily => "Courier New";

    /// <summary>
    /// Resolves the page formats one print queue accepts. Injected the way Tester is.
    /// </summary>
    public Func<string, IReadOnlyList<string>>? PaperSizeLookup { get; set; }

    /// <summary>
    /// Reloads the page formats for the current queue; the list is empty when no lookup
    /// is wired or the queue reports none.
    /// </summary>
    public void RefreshPaperSizes()
    {
        // A null SpoolerName is passed as an empty string, and a missing lookup yields an empty
        // list. Assigning the list raises its change notification so the bound combo box
        // refreshes.
        PaperSizeOptions = PaperSizeLookup?.Invoke(SpoolerName ?? string.Empty) ?? [];
    }

    public IReadOnlyList<PrinterType> TypeOptions { get; } = [PrinterType.EscPosThermal, PrinterType.Standard, PrinterType.DotMatrix, PrinterType.SaveToFile];
    /// <summary>
    /// Only these two connection kinds are offered, so the editor cannot select any other
    /// PrinterConnection value.
    /// </summary>
    public IReadOnlyList<PrinterConnection> ConnectionOptions { get; } = [PrinterConnection.Network, PrinterConnection.WindowsSpooler];

    public IReadOnlyList<PrintRenderMode> RenderModeOptions { get; } = [PrintRenderMode.Text, PrintRenderMode.Image];

    public bool IsNetwork => Connection == PrinterConnection.Network;
    public bool IsSpooler => Connection == PrinterConnection.WindowsSpooler;

    public bool IsThermal => Type == PrinterType.EscPosThermal;
    /// <summary>
    /// SaveToFile and EscPosThermal are both false here; only the two form-rendering types match.
    /// </summary>
    public bool IsRenderedForm => Type is PrinterType.Standard or PrinterType.DotMatrix;

    public IPrinterTester? Tester { get; set; }

    /// <summary>
    /// Changing the type raises notifications for all four derived flags so that bound visibility
    /// settings are re-read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetwork))]
    [NotifyPropertyChangedFor(nameof(IsThermal))]
    [NotifyPropertyChangedFor(nameof(IsRenderedForm))]
    [NotifyPropertyChangedFor(nameof(IsSpooler))]
    private PrinterType _type;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNetwork))]
    [NotifyPropertyChangedFor(nameof(IsSpooler))]
    private PrinterConnection _connection;
    [ObservableProperty] private string _printerId = string.Empty;
    [ObservableProperty] private string _ip = string.Empty;
    /// <summary>
    /// 9100 and 80 are only initial values; FromConfig and FromDto overwrite both.
    /// </summary>
    [ObservableProperty] private int _port = 9100;
    [ObservableProperty] private int _paperWidthMm = 80;
    [ObservableProperty] private int _leftMarginMm;
    [ObservableProperty] private int _topMarginMm;
    [ObservableProperty] private string _fontFamily = string.Empty;
    [ObservableProperty] private IReadOnlyList<string> _fontFamilyOptions = [];
    /// <summary>
    /// Starts from the thermal type's Normal size whatever the type is, until FromConfig or FromDto
    /// assigns a type-specific value.
    /// </summary>
    [ObservableProperty] private int _textSizePercent = PrintTextScale.FromNamedSize(PrinterType.EscPosThermal, PrintTextSize.Normal);
    [ObservableProperty] private PrintFontWeight _fontWeight;
    [ObservableProperty] private PrintOrientation _orientation;
    [ObservableProperty] private string _paperName = string.Empty;
    [ObservableProperty] private PrintRenderMode _renderMode;
    [ObservableProperty] private IReadOnlyList<string> _paperSizeOptions = [];
    [ObservableProperty] private string _spoolerName = string.Empty;
    [ObservableProperty] private IReadOnlyList<string> _spoolerNameOptions = [];
    /// <summary>
    /// Toggling this re-evaluates CanTest for both commands, so neither can start while a
    /// diagnostic is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(PrintSampleCommand))]
    private bool _isTesting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTestStatus))] private string _testStatus = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TestStatusColor))] private bool _testFailed;

    // ComboBox option lists.
    public IReadOnlyList<int> TextSizeOptions { get; } = PrintTextScale.Options;
    public IReadOnlyList<PrintFontWeight> FontWeightOptions { get; } = [PrintFontWeight.AsDesigned, PrintFontWeight.Bold, PrintFontWeight.Bolder];
    public IReadOnlyList<PrintOrientation> OrientationOptions { get; } = [PrintOrientation.Portrait, PrintOrientation.Landscape, PrintOrientation.Auto];

    /// <summary>
    /// This also runs while the object initializers in FromConfig and FromDto set SpoolerName,
    /// before PaperSizeLookup can be assigned, so the list stays empty until RefreshPaperSizes is
    /// called again.
    /// </summary>
    partial void OnSpoolerNameChanged(string value) => RefreshPaperSizes();

    /// <summary>
    /// ToConfig is called when the operation runs, so the test uses the field values current at
    /// that moment.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTest))]
    private Task TestConnectionAsync(CancellationToken ct) => RunDiagnosticAsync(t => t.TestConnectionAsync(ToConfig(), ct), "Testing connection…");

    [RelayCommand(CanExecute = nameof(CanTest))]
    private Task PrintSampleAsync(CancellationToken ct) => RunDiagnosticAsync(t => t.PrintSampleAsync(ToConfig(), ct), "Sending sample slip…");

    private bool CanTest() => !IsTesting;

    /// <summary>
    /// Shows the busy message, awaits the tester, and then replaces the message with the result or
    /// the exception text.
    /// </summary>
    private async Task RunDiagnosticAsync(Func<IPrinterTester, Task<PrinterTestResult>> operation, string busyMessage)
    {
        // Without a tester the failure is reported immediately, and IsTesting is never set.
        if (Tester is null)
        {
            SetStatus(true, "Printer diagnostics are unavailable.");
            return;
        }

        IsTesting = true;
        // The busy message is shown with TestFailed false, so it uses the success color.
        SetStatus(false, busyMessage);
        try
        {
            var result = await operation(Tester);
            // A result with Ok false is shown as a failure, using the tester's own message.
            SetStatus(!result.Ok, result.Message);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, becomes a failed status showing
            // the exception's message.
            SetStatus(true, ex.Message);
        }
        finally
        {
            // Resetting in finally re-enables both commands even after an exception.
            IsTesting = false;
        }
    }

    private void SetStatus(bool failed, string message)
    {
        TestFailed = failed;
        TestStatus = message;
    }

    public bool HasTestStatus => !string.IsNullOrEmpty(TestStatus);
    /// <summary>
    /// The first color is used for failures and the second for busy or successful states.
    /// </summary>
    public string TestStatusColor => TestFailed ? "#C0392B" : "#0F7A4D";

    // ---- Config / wire mapping -------------------------------------------

    public static PrinterEditorViewModel FromConfig(PrinterConfig c) => new()
    {
        PrinterId = c.PrinterId,
        Type = c.Type,
        Connection = c.Connection,
        Ip = c.Ip,
        Port = c.Port,
        PaperWidthMm = c.PaperWidthMm,
        LeftMarginMm = c.LeftMarginMm,
        TopMarginMm = c.TopMarginMm,
        FontFamily = c.FontFamily,
        FontWeight = c.FontWeight,
        TextSizePercent = PrintTextScale.NearestOption(PrintTextScale.PercentOf(c)),
        Orientation = c.Orientation,
        PaperName = c.PaperName,
        RenderMode = c.RenderMode,
        SpoolerName = c.SpoolerName,
    };

    /// <summary>
    /// Enum.Parse ignores case and throws on an unknown name. Margins, font, orientation, paper
    /// name and render mode are not in the payload, so they keep their defaults.
    /// </summary>
    public static PrinterEditorViewModel FromDto(LinePrinterPayload p) => new()
    {
        PrinterId = p.PrinterId,
        Type = Enum.Parse<PrinterType>(p.Type, true),
        Connection = Enum.Parse<PrinterConnection>(p.Connection, true),
        Ip = p.Ip,
        Port = p.Port,
        PaperWidthMm = p.PaperWidthMm,
        SpoolerName = p.SpoolerName,
        // The line-config payload carries no text scale, so downloaded printers start at the named size.
        TextSizePercent = PrintTextScale.FromNamedSize(Enum.Parse<PrinterType>(p.Type, true), PrintTextSize.Normal),
    };

    /// <summary>
    /// Stores both the percent and a named size derived from Type and that percent, for example the
    /// Normal size of the current type when the percent matches it.
    /// </summary>
    public PrinterConfig ToConfig() => new()
    {
        PrinterId = PrinterId,
        Type = Type,
        Connection = Connection,
        Ip = Ip,
        Port = Port,
        PaperWidthMm = PaperWidthMm,
        LeftMarginMm = LeftMarginMm,
        TopMarginMm = TopMarginMm,
        FontFamily = FontFamily,
        FontWeight = FontWeight,
        TextSize = PrintTextScale.NamedSizeFor(Type, TextSizePercent),
        TextSizePercent = TextSizePercent,
        Orientation = Orientation,
        PaperName = PaperName,
        RenderMode = RenderMode,
        SpoolerName = SpoolerName,
    };

    /// <summary>
    /// Enum names are written with ToString, which FromDto parses back. Margins, font, text size,
    /// orientation, paper name and render mode are not sent.
    /// </summary>
    public LinePrinterPayload ToRequestPayload() => new()
    {
        PrinterId = PrinterId,
        Type = Type.ToString(),
        Connection = Connection.ToString(),
        Ip = Ip,
        Port = Port,
        PaperWidthMm = PaperWidthMm,
        SpoolerName = SpoolerName,
    };
}
