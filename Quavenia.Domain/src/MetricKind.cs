/*
 * Three kinds with implicit values 0 to 2; a default value is Histogram.
 */
namespace Quavenia.Domain;

public enum MetricKind { Histogram, Counter, Gauge }
