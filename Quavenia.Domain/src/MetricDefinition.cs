namespace Quavenia.Domain;

/// <summary>
/// Declarative metric contract.
/// </summary>
/// <param name="Name">Metric identifier.</param>
/// <param name="Kind">Metric aggregation kind.</param>
/// <param name="Unit">Measurement unit.</param>
/// <param name="Description">Human-readable metric purpose.</param>
public sealed record MetricDefinition(
    string Name,
    MetricKind Kind,
    string Unit,
    string Description);
