/*
 * Aggregates histogram, counter and gauge samples in memory for the metrics declared in the
 * catalog given at construction, and throws for names that are undeclared or of another kind.
 * Observe, Increment and Set validate their input, then update the shared dictionaries under a
 * single lock. Summarize reads them under the same lock and returns one summary per catalog entry.
 * Per metric, malformed labels and new labels beyond the limit fold into "other". Each histogram
 * series keeps a bounded set of raw samples for percentiles, while its count, sum, min and max
 * stay exact.
 */
using System.Text.RegularExpressions;

namespace Quavenia.Domain;

/// <summary>Thread-safe in-memory metric aggregator with bounded memory use.</summary>
public sealed class MetricsRecorder
{
    public const int MaximumLabels = 32;
    public const int MaximumSamplesPerSeries = 200_000;
    public const string OtherLabel = "other";

    /// <summary>
    /// A valid label is 1 to 48 characters of lowercase letters, digits, underscore or dot; any
    /// other label folds to "other".
    /// </summary>
    private static readonly Regex LabelPattern = new("^[a-z0-9_.]{1,48}$", RegexOptions.CultureInvariant);
    private readonly Dictionary<string, MetricDefinition> _definitions;
    private readonly Dictionary<string, Series> _histograms = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each histogram to its per-label series; the unlabelled series in _histograms also
    /// receives every labelled sample.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Series>> _labelledHistograms = new(StringComparer.Ordinal);
    /// <summary>
    /// The empty-string key holds unlabelled increments; it is left out of label folding and of the
    /// breakdown but still counts toward the total.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, long>> _counters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GaugeState> _gauges = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public MetricsRecorder(IEnumerable<MetricDefinition> catalog, bool enabled = true)
    {
        // Duplicate metric names in the catalog make ToDictionary throw.
        _definitions = catalog.ToDictionary(d => d.Name, StringComparer.Ordinal);
        Enabled = enabled;
    }

    /// <summary>Inert instrumentation used when collection is off. Methods return immediately.</summary>
    public static MetricsRecorder Disabled(IEnumerable<MetricDefinition> catalog) => new(catalog, enabled: false);

    public bool Enabled { get; }

    public void Observe(string name, double value, string? label = null)
    {
        if (!Enabled) return;
        // The metric's name and kind are checked before the value, so an undeclared name throws
        // even when the value would be discarded.
        Require(name, MetricKind.Histogram);
        // Non-finite values are dropped silently.
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        lock (_gate)
        {
            SeriesFor(_histograms, name).Add(value);
            if (label is null) return;
            if (!_labelledHistograms.TryGetValue(name, out var map)) _labelledHistograms[name] = map = new(StringComparer.Ordinal);
            SeriesFor(map, Fold(map.Keys, label)).Add(value);
        }
    }

    public void Increment(string name, string? label = null, long by = 1)
    {
        // A zero increment returns before the lookup, so it never creates an entry or takes a
        // label slot; negative amounts are applied.
        if (!Enabled || by == 0) return;
        Require(name, MetricKind.Counter);
        lock (_gate)
        {
            if (!_counters.TryGetValue(name, out var map)) _counters[name] = map = new(StringComparer.Ordinal);
            // Filtering out the empty key keeps unlabelled increments from using one of the label
            // slots.
            var key = label is null ? string.Empty : Fold(map.Keys.Where(k => k != string.Empty), label);
            map[key] = map.GetValueOrDefault(key) + by;
        }
    }

    public void Set(string name, double value)
    {
        if (!Enabled) return;
        Require(name, MetricKind.Gauge);
        if (double.IsNaN(value) || double.IsInfinity(value)) return;
        lock (_gate)
        {
            if (!_gauges.TryGetValue(name, out var state)) _gauges[name] = state = new GaugeState();
            state.Add(value);
        }
    }

    public IReadOnlyList<MetricSummary> Summarize()
    {
        lock (_gate)
        {
            return _definitions.Values.Select(d =>
            {
                var kind = d.Kind.ToString().ToLowerInvariant();
                // A disabled recorder reports every catalog entry as "disabled".
                if (!Enabled) return new MetricSummary(d.Name, kind, d.Unit, "disabled", null, null, null, null, null);
                switch (d.Kind)
                {
                    case MetricKind.Histogram:
                        // Each break in this switch falls through to the "no_samples" result
                        // below.
                        if (!_histograms.TryGetValue(d.Name, out var series) || series.Count == 0) break;
                        var latencies = _labelledHistograms.TryGetValue(d.Name, out var labelled)
                            ? labelled.OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value.Summary())
                            : null;
                        return new MetricSummary(d.Name, kind, d.Unit, "recorded", series.Summary(), latencies, null, null, null);
                    case MetricKind.Counter:
                        if (!_counters.TryGetValue(d.Name, out var counters) || counters.Count == 0) break;
                        var breakdown = counters.Where(p => p.Key != string.Empty).OrderBy(p => p.Key, StringComparer.Ordinal).ToDictionary(p => p.Key, p => p.Value);
                        // The total adds every key, including the empty key and "other"; the
                        // breakdown is null when only unlabelled increments exist.
                        return new MetricSummary(d.Name, kind, d.Unit, "recorded", null, null, counters.Values.Sum(), breakdown.Count > 0 ? breakdown : null, null);
                    case MetricKind.Gauge:
                        if (!_gauges.TryGetValue(d.Name, out var state) || state.Samples == 0) break;
                        return new MetricSummary(d.Name, kind, d.Unit, "recorded", null, null, null, null, state.Summary());
                }
                return new MetricSummary(d.Name, kind, d.Unit, "no_samples", null, null, null, null, null);
            }).ToArray();
        }
    }

    private sealed class Series
    {
        private readonly List<double> _values = new();
        private long _count;
        private double _sum;
        private double _min = double.MaxValue;
        private double _max = double.MinValue;
        public long Count => _count;

        public void Add(double value)
        {
            _count++;
            _sum += value;
            _min = Math.Min(_min, value);
            _max = Math.Max(_max, value);
            // Once the reservoir is full, every 16th sample overwrites slot (count / 16) mod
            // 200,000, e.g. count 200,016 replaces slot 12,501, so later samples stay represented.
            if (_values.Count < MaximumSamplesPerSeries) _values.Add(value);
            else if (_count % 16 == 0) _values[(int)(_count / 16 % MaximumSamplesPerSeries)] = value;
        }

        public HistogramSummary Summary()
        {
            var sorted = _values.ToArray();
            Array.Sort(sorted);
            // Summary is only called when Count is above zero, which avoids dividing by zero; the
            // last flag is true when samples were dropped and the percentiles are approximate.
            return new HistogramSummary(_count, Round(_min), Round(_sum / _count), Round(Percentile(sorted, 50)),
                Round(Percentile(sorted, 95)), Round(Percentile(sorted, 99)), Round(_max), _count > _values.Count);
        }
    }

    private sealed class GaugeState
    {
        public long Samples;
        private double _last;
        private double _sum;
        private double _min = double.MaxValue;
        private double _max = double.MinValue;
        /// <summary>
        /// Samples is read directly by Summarize to skip gauges that never received a value.
        /// </summary>
        public void Add(double value) { Samples++; _last = value; _sum += value; _min = Math.Min(_min, value); _max = Math.Max(_max, value); }
        public GaugeSummary Summary() => new(Samples, Round(_last), Round(_min), Round(_sum / Samples), Round(_max));
    }

    private void Require(string name, MetricKind kind)
    {
        if (!_definitions.TryGetValue(name, out var d) || d.Kind != kind) throw new ArgumentException($"Metric {name} is not a declared {kind}.", nameof(name));
    }

    /// <summary>Bounds label cardinality: new keys past the limit fold into <see cref="OtherLabel"/>.</summary>
    private static string Fold(IEnumerable<string> existing, string label)
    {
        // Only a label that fails validation is folded here; a valid label that already has a key
        // returns unchanged, even past the limit.
        if (!IsValidLabel(label)) return OtherLabel;
        var keys = existing as ICollection<string> ?? existing.ToArray();
        if (keys.Contains(label)) return label;
        // "other" does not count toward the limit, so 32 distinct real labels are kept and the
        // 33rd new one folds into "other".
        return keys.Count(k => k != OtherLabel) >= MaximumLabels ? OtherLabel : label;
    }

    private static Series SeriesFor(Dictionary<string, Series> map, string key)
    {
        if (!map.TryGetValue(key, out var series)) map[key] = series = new Series();
        return series;
    }

    /// <summary>Nearest-rank percentile of an already sorted, non-empty array, 1-indexed.</summary>
    public static double Percentile(IReadOnlyList<double> sorted, double percentile)
    {
        if (sorted.Count == 0) throw new ArgumentException("No samples.", nameof(sorted));
        // With 10 samples, p95 gives ceil(9.5) = 10 and index 9, and p50 gives rank 5 and index 4;
        // the clamp maps percentile 0 to the first element.
        var rank = (int)Math.Ceiling(percentile / 100.0 * sorted.Count);
        return sorted[Math.Clamp(rank - 1, 0, sorted.Count - 1)];
    }

    /// <summary>
    /// Every reported statistic is rounded to three decimals, with midpoints rounded away from
    /// zero.
    /// </summary>
    private static double Round(double value) => Math.Round(value, 3, MidpointRounding.AwayFromZero);
    public static bool IsValidLabel(string label) => LabelPattern.IsMatch(label);
}
