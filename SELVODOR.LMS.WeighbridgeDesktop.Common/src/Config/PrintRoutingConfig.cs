namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Config;

/// <summary>Station print stage. Values: WbIn and WbOut.</summary>
public enum PrintStage
{
	WbIn,
	WbOut
}

/// <summary>
/// Gate / transaction flow for ticket printing. Values: Inbound, Outbound, WeighingService.
/// </summary>
public enum PrintTransactionFlow
{
	Inbound,
	Outbound,
	WeighingService
}

/// <summary>
/// Ticket document types a print output can carry.
/// </summary>
public enum PrintDocType
{
	DeliveryNote,
	WeighSlip,
	LoadSlip,
	LoyaltyQr,
	DetachPhase1In,
	DetachPhase1Out,
	DetachPhase2In,
	DetachPhase2Out,
	DeliveryNotePort,
	Seal,
	Charge,
	DeliveryNoteBridalia
}

public sealed class PrintRoutingConfig
{
	/// <summary>
	/// Lookup is by flow and stage; an empty list means no routed outputs.
	/// </summary>
	public List<PrintRoutingRule> Rules { get; set; } = new();
}

/// <summary>Rule key: one stage + one flow.</summary>
public sealed class PrintRoutingRule
{
	public PrintTransactionFlow TransactionFlow { get; set; } = PrintTransactionFlow.Outbound;
	/// <summary>Station stage.</summary>
	public PrintStage Stage { get; set; } = PrintStage.WbOut;
	public List<PrintOutput> Outputs { get; set; } = new();
}

public static class PrintTransactionFlows
{
	/// <summary>
	/// Blank or unknown text falls back to Outbound instead of throwing.
	/// </summary>
	public static PrintTransactionFlow Parse(string? value) =>
		Enum.TryParse<PrintTransactionFlow>((value ?? string.Empty).Trim(), ignoreCase: true, out var flow)
			? flow
			: PrintTransactionFlow.Outbound;
}

public static class PrintStages
{
	/// <summary>
	/// Accepts enum names (WbIn, WbOut) and stored values "In" and "Out"; blank or unknown becomes
	/// WbOut.
	/// </summary>
	public static PrintStage Parse(string? value)
	{
		var trimmed = value?.Trim();
		if (string.IsNullOrEmpty(trimmed))
		{
			return PrintStage.WbOut;
		}

		if (Enum.TryParse<PrintStage>(trimmed, ignoreCase: true, out var enumStage))
		{
			return enumStage;
		}

		// Stored value "In" is the inbound station; anything else is the outbound station.
		if (trimmed.Equals("In", StringComparison.OrdinalIgnoreCase))
		{
			return PrintStage.WbIn;
		}

		return PrintStage.WbOut;
	}

	/// <summary>
	/// Inverse of Parse: writes "In" or "Out", which Parse reads back to the same stage.
	/// </summary>
	public static string ToStoredValue(PrintStage stage) =>
		stage == PrintStage.WbIn ? "In" : "Out";

	/// <summary>Job status → station stage. COMPLETED is the wb_out leg; everything else is wb_in.</summary>
	public static PrintStage FromWeighingStatus(string? status) =>
		string.Equals(status?.Trim(), "COMPLETED", StringComparison.OrdinalIgnoreCase)
			? PrintStage.WbOut
			: PrintStage.WbIn;
}

/// <summary>One doc slot on a stage of this station. <c>PrinterId</c> controls where that slot is sent.
/// Repeat any <c>DocType</c> if you need more than one output of that type.</summary>
public sealed class PrintOutput
{
	public PrintDocType DocType { get; set; } = PrintDocType.WeighSlip;
	public string PrinterId { get; set; } = string.Empty;
	/// <summary>
	/// Number of copies for this slot.
	/// </summary>
	public int Copies { get; set; } = 1;
}
