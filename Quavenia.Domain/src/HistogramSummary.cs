namespace Quavenia.Domain;

/// <summary>
/// Summary of histogram samples.
/// </summary>
/// <param name="Count">Number of samples.</param>
/// <param name="Min">Minimum sample.</param>
/// <param name="Mean">Mean sample.</param>
/// <param name="P50">50th percentile sample.</param>
/// <param name="P95">95th percentile sample.</param>
/// <param name="P99">99th percentile sample.</param>
/// <param name="Max">Maximum sample.</param>
/// <param name="Sampled">Whether the summary is based on sampled observations.</param>
public sealed record HistogramSummary(
    long Count,
    double Min,
    double Mean,
    double P50,
    double P95,
    double P99,
    double Max,
    bool Sampled);
