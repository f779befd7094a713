/*
 * Declares the measurement vocabulary as two fixed lists, one per process, each entry pairing a
 * dotted name with a kind, a unit and a one-line meaning. Both lists are built once when the type
 * is first used and are exposed as static read-only lists, so callers share one instance and
 * cannot add to it through the interface. Histograms hold per-event timings or counts, gauges hold
 * values sampled once a second, and counters count events, some split by a label.
 */
using System.Collections.Generic;

namespace Quavenia.Domain;

/// <summary>
/// The vocabulary of measurements: what each process writes to its
/// local stats log. Naming convention is `process.what`, and units are part
/// of the contract -- a number with ambiguous units is worse than none.
///
/// Metrics are LOCAL by design; nothing here is sent over the wire. Any
/// future gathering belongs off the game's network. Add a metric here first,
/// so the vocabulary stays a single reviewable list.
/// </summary>
public static class MetricCatalog
{
    /// <summary>
    /// Server metrics, where units let related entries be checked against each other. frame_ms
    /// includes every tick in that frame, so a frame that ran three 4 ms ticks reports at least 12
    /// ms, with ticks_per_frame at 3. cpu_percent is per one core, so 1.5 s of CPU time in one wall
    /// second reads 150. server.commands fans out into one series per command kind and verdict, for
    /// example &lt;kind&gt;.accepted and &lt;kind&gt;.rejected. server.rejections counts the same
    /// rejected commands again, keyed by code instead of kind.
    /// </summary>
    public static readonly IReadOnlyList<MetricDefinition> Server =
    [
        new MetricDefinition(
            "server.tick_ms", MetricKind.Histogram, "ms",
            "Wall time of one authoritative simulation tick (movement, combat, liquids, drops, snapshots)."),
        new MetricDefinition(
            "server.frame_ms", MetricKind.Histogram, "ms",
            "Wall time of one server process frame, including every tick it ran."),
        new MetricDefinition(
            "server.ticks_per_frame", MetricKind.Histogram, "ticks",
            "Simulation ticks run in one frame (catch-up above 1)."),
        new MetricDefinition(
            "server.sessions", MetricKind.Gauge, "sessions",
            "Active player sessions, sampled once a second."),
        new MetricDefinition(
            "server.chunks_cached", MetricKind.Gauge, "chunks",
            "Terrain chunks held in the server cache, sampled once a second."),
        new MetricDefinition(
            "server.chunk_loads", MetricKind.Counter, "loads",
            "Terrain chunks loaded into the cache (from PostgreSQL or generation)."),
        new MetricDefinition(
            "server.chunk_hits", MetricKind.Counter, "hits",
            "Cache lookups served without a load."),
        new MetricDefinition(
            "server.chunk_evictions", MetricKind.Counter, "evictions",
            "Clean chunks dropped from the cache."),
        new MetricDefinition(
            "server.commands", MetricKind.Counter, "commands",
            "Player commands by kind and verdict, labelled <kind>.accepted / <kind>.rejected / <kind>.replayed."),
        new MetricDefinition(
            "server.rejections", MetricKind.Counter, "commands",
            "Rejected commands by rejection code."),
        new MetricDefinition(
            "server.persistence_ms", MetricKind.Histogram, "ms",
            "Wall time of one durable-store call, labelled by operation."),
        new MetricDefinition(
            "server.managed_memory_mb", MetricKind.Gauge, "MiB",
            "Managed (.NET) heap in use, sampled once a second."),
        new MetricDefinition(
            "server.process_memory_mb", MetricKind.Gauge, "MiB",
            "Process working set, sampled once a second."),
        new MetricDefinition(
            "server.cpu_percent", MetricKind.Gauge, "% of one core",
            "Process CPU time per wall-clock second, sampled once a second (above 100 uses several cores)."),
        new MetricDefinition(
            "server.net_sent_bytes", MetricKind.Counter, "bytes",
            "Bytes the ENet host sent to all players, including protocol overhead."),
        new MetricDefinition(
            "server.net_received_bytes", MetricKind.Counter, "bytes",
            "Bytes the ENet host received from all players, including protocol overhead."),
        new MetricDefinition(
            "server.net_sent_kbps", MetricKind.Gauge, "kbit/s",
            "Outgoing ENet bandwidth over the last second."),
        new MetricDefinition(
            "server.transfer_ms", MetricKind.Histogram, "ms",
            "Source-side transfer duration from the request to hand-off or refusal, labelled handed_off, refused or aborted."),
    ];

    /// <summary>
    /// Client metrics. Several names repeat server ones after the prefix (chunks_cached,
    /// managed_memory_mb, process_memory_mb) with the same unit, so the two logs can be compared
    /// directly. client.frame_ms is the gap between rendered frames rather than work time, so a
    /// steady 60 frames/s in client.fps corresponds to about 16.7 ms. client.reconnects counts only
    /// resumes that succeeded, not attempts.
    /// </summary>
    public static readonly IReadOnlyList<MetricDefinition> Client =
    [
        new MetricDefinition(
            "client.frame_ms", MetricKind.Histogram, "ms",
            "Time between rendered client frames."),
        new MetricDefinition(
            "client.fps", MetricKind.Gauge, "frames/s",
            "Engine-reported frames per second, sampled once a second."),
        new MetricDefinition(
            "client.chunks_cached", MetricKind.Gauge, "chunks",
            "Terrain chunks held by the client, sampled once a second."),
        new MetricDefinition(
            "client.commands_sent", MetricKind.Counter, "commands",
            "Durable commands sent, labelled by RPC kind."),
        new MetricDefinition(
            "client.reconnects", MetricKind.Counter, "reconnects",
            "Successful session resumes after a lost connection."),
        new MetricDefinition(
            "client.managed_memory_mb", MetricKind.Gauge, "MiB",
            "Managed (.NET) heap in use, sampled once a second."),
        new MetricDefinition(
            "client.process_memory_mb", MetricKind.Gauge, "MiB",
            "Process working set, sampled once a second."),
        new MetricDefinition(
            "client.region_switch_ms", MetricKind.Histogram, "ms",
            "From the region hand-off arriving to the destination session being ready (WB-055)."),
    ];
}
