namespace Quavenia.Domain;

/// <summary>
/// Summary of gauge samples.
/// </summary>
/// <param name="Samples">Number of gauge updates.</param>
/// <param name="Last">Final observed gauge value.</param>
/// <param name="Min">Minimum observed gauge value.</param>
/// <param name="Mean">Mean gauge value.</param>
/// <param name="Max">Maximum observed gauge value.</param>
public sealed record GaugeSummary(
    long Samples,
    double Last,
    double Min,
    double Mean,
    double Max);
