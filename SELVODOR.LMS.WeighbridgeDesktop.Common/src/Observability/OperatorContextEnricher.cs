using Serilog.Core;
using Serilog.Events;

namespace SELVODOR.LMS.WeighbridgeDesktop.Common.Observability;

/// <summary>
/// Stamps the AsyncLocal <see cref="OperatorContext"/> onto every log event.
///
/// <para>Properties are those defined in LMS-PRD: CorrelationId, BusinessUnit, WarehouseCode,
/// GateArea, LineId. Operator, vehicle and weighing numbers are emitted per call at the failure
/// site — they vary per invocation, so an ambient property would freeze the wrong value.</para>
/// </summary>
public sealed class OperatorContextEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
    {
        // The order of these calls does not matter; each property is added only when absent.
        Add(logEvent, factory, "CorrelationId", OperatorContext.CorrelationId);
        Add(logEvent, factory, "BusinessUnit", OperatorContext.BusinessUnit);
        Add(logEvent, factory, "WarehouseCode", OperatorContext.WarehouseCode);
        Add(logEvent, factory, "GateArea", OperatorContext.GateArea);
        Add(logEvent, factory, "LineId", OperatorContext.LineId);
    }

    /// <summary>Never overwrite an explicitly bound value — a log written for a specific line says so.</summary>
    private static void Add(
        LogEvent logEvent, ILogEventPropertyFactory propertyFactory, string name, string? value)
    {
        // A null value adds no property at all, so a missing context does not show up as an empty
        // field in the log.
        if (value is null) return;
        // AddPropertyIfAbsent keeps any value the log call already bound under the same name.
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(name, value));
    }
}
