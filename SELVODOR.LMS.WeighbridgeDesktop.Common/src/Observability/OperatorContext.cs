namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Observability;

/// <summary>
/// The operator's session and gate-line context, kept AsyncLocal and stamped onto every Serilog
/// event by <see cref="OperatorContextEnricher"/>.
///
/// <para>LMS-PRD-Weighbridge-DailyOps-20260707: one PC serves both gates, so log events must name
/// the warehouse, the gate area and the weighbridge line — otherwise a Gate In failure and a Gate
/// Out failure on the same screen are indistinguishable in the file.</para>
///
/// <para>The correlation id is per outbound call, so one failed transaction can be followed across
/// logs by a single id.</para>
/// </summary>
public static class OperatorContext
{
    /// <summary>
    /// AsyncLocal flows values into awaited continuations, so context set before an await still
    /// applies after it.
    /// </summary>
    private static readonly AsyncLocal<OperatorScope?> _scope = new();

    /// <summary>
    /// Lazily creates a scope on first read. A scope created inside an async flow is not visible to
    /// the caller that started it.
    /// </summary>
    private static OperatorScope Current =>
        _scope.Value ?? (_scope.Value = new OperatorScope());

    public static string? BusinessUnit => Current.BusinessUnit;
    public static string? WarehouseCode => Current.WarehouseCode;
    public static string? GateArea => Current.GateArea;
    public static string? LineId => Current.LineId;
    public static string? CorrelationId => Current.CorrelationId;

    public static void SetSession(string? businessUnit, string? warehouseCode)
    {
        // Mutates the current scope in place, so correlation children cloned earlier keep the old
        // session values.
        var scope = Current;
        scope.BusinessUnit = businessUnit;
        scope.WarehouseCode = warehouseCode;
    }

    public static void SetLine(string? gateArea, string? lineId)
    {
        var scope = Current;
        scope.GateArea = gateArea;
        scope.LineId = lineId;
    }

    /// <summary>A fresh correlation scope, reverted on dispose.</summary>
    public static System.IDisposable BeginCorrelation(string correlationId)
    {
        var parent = Current;
        // Cloning keeps the session and line values while confining the new correlation id to this
        // scope.
        var child = parent.Clone();
        child.CorrelationId = correlationId;
        _scope.Value = child;
        // Disposing restores the parent object, which discards any SetSession or SetLine call made
        // inside the scope. Nested scopes must be disposed in reverse order.
        return new CorrelationScope(parent);
    }

    private sealed class OperatorScope
    {
        public string? BusinessUnit { get; set; }
        public string? WarehouseCode { get; set; }
        public string? GateArea { get; set; }
        public string? LineId { get; set; }
        public string? CorrelationId { get; set; }

        public OperatorScope Clone() => new()
        {
            BusinessUnit = BusinessUnit,
            WarehouseCode = WarehouseCode,
            GateArea = GateArea,
            LineId = LineId,
            CorrelationId = CorrelationId,
        };
    }

    private sealed class CorrelationScope : System.IDisposable
    {
        private readonly OperatorScope _parent;

        public CorrelationScope(OperatorScope parent) => _parent = parent;

        public void Dispose() => _scope.Value = _parent;
    }
}
