using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Quavenia.Domain;

namespace Quavenia.Client;

/// <summary>
/// Client-side structured logging. Every record goes to the console and, when
/// QUAVENIA_LOG_FILE points at a path, is appended there as one UTF-8 JSON object
/// per line. Tokens and personal data are redacted before writing.
/// </summary>
internal static class StructuredLog
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly object WriteLock = new();

    public static void Write(string level, string eventName, string correlationId, object? details = null)
    {
        var record = new Dictionary<string, object?>
        {
            ["timestampUtc"] = DateTimeOffset.UtcNow,
            ["level"] = level,
            ["event"] = eventName,
            ["correlationId"] = correlationId,
            ["details"] = details
        };

        // Redaction runs on the whole serialized line, so it also covers values nested inside
        // details.
        var line = LogRedactor.Redact(JsonSerializer.Serialize(record, JsonOptions));

        // One lock serializes console and file writes so records from different threads never
        // interleave within a line.
        lock (WriteLock)
        {
            Console.WriteLine(line);
            Console.Out.Flush();

            // The variable is read on every write, so setting or clearing it takes effect without
            // a restart; unset or blank means console only.
            var logFile = Environment.GetEnvironmentVariable("QUAVENIA_LOG_FILE");
            if (string.IsNullOrWhiteSpace(logFile)) return;

            var folder = Path.GetDirectoryName(logFile);
            // A bare file name has no folder part, and the record is then written relative to the
            // working directory.
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            using var stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // No byte-order mark, so appending to an existing file never inserts one mid-file and
            // each line stays plain JSON.
            using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            writer.WriteLine(line);
            writer.Flush();
        }
    }
}
