using System.Collections.Generic;

namespace Quavenia.Domain;

/// <summary>
/// Portable summary of one metric.
/// </summary>
/// <param name="Name">Metric identifier.</param>
/// <param name="Kind">Metric kind as a string.</param>
/// <param name="Unit">Measurement unit.</param>
/// <param name="Status">Metric status.</param>
/// <param name="Histogram">Unlabeled histogram summary.</param>
/// <param name="HistogramByLabel">Labeled histogram summaries.</param>
/// <param name="Total">Total value.</param>
/// <param name="ByLabel">Totals by label.</param>
/// <param name="Gauge">Gauge summary.</param>
public sealed record MetricSummary(
    string Name,
    string Kind,
    string Unit,
    string Status,
    HistogramSummary? Histogram = null,
    IReadOnlyDictionary<string, HistogramSummary>? HistogramByLabel = null,
    long? Total = null,
    IReadOnlyDictionary<string, long>? ByLabel = null,
    GaugeSummary? Gauge = null);
