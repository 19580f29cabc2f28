/*
 * Gathers the published firmware state of one device from three optional files in its OTA folder:
 * a project file for the version and notes, the binary for size and UTC write time, and a history
 * array. Read fills local values step by step and stops at the first read or parse failure,
 * keeping what it already read. It then reconciles the current version with the history, so the
 * history always lists that version when one is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RelayHub;

/// <summary>A single published firmware version with its release notes.</summary>
public sealed record FwNote(string Version, string Notes, DateTime? Date);

/// <summary>The currently published firmware for one device, plus its full version history.</summary>
public sealed record PublishedFw(string Device, string? Version, string? Notes,
    long? Size, DateTime? Updated, IReadOnlyList<FwNote> History)
{
    /// <summary>
    /// Reads the published firmware for <paramref name="device"/> from
    /// <c>&lt;otaDir&gt;/&lt;device&gt;/project.json</c> (version + current notes),
    /// <c>firmware.bin</c> (size, modified time) and <c>history.json</c> (version history).
    /// </summary>
    public static PublishedFw Read(string otaDir, string device)
    {
        // Each value stays null, and the history stays empty, when its file is absent, so a
        // missing device folder yields only Device.
        string? version = null, notes = null;
        long? size = null;
        DateTime? updated = null;
        var history = new List<FwNote>();
        string dir = Path.Combine(otaDir, device);
        try
        {
            string proj = Path.Combine(dir, "project.json");
            if (File.Exists(proj))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(proj));
                // GetString throws InvalidOperationException for a non-string value, which the
                // filter below catches.
                if (doc.RootElement.TryGetProperty("version", out var v)) version = v.GetString();
                if (doc.RootElement.TryGetProperty("notes", out var n)) notes = n.GetString();
            }
            var bin = new FileInfo(Path.Combine(dir, "firmware.bin"));
            if (bin.Exists) { size = bin.Length; updated = bin.LastWriteTimeUtc; }

            string hist = Path.Combine(dir, "history.json");
            if (File.Exists(hist))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(hist));
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var e in doc.RootElement.EnumerateArray())
                    {
                        string? hv = e.TryGetProperty("version", out var hvp) ? hvp.GetString() : null;
                        // Entries with a missing, null or empty version are skipped; duplicates
                        // are kept, and lookups take the first.
                        if (string.IsNullOrEmpty(hv)) continue;
                        string hn = e.TryGetProperty("notes", out var hnp) ? hnp.GetString() ?? "" : "";
                        DateTime? hd = (e.TryGetProperty("date", out var hdp) && hdp.TryGetDateTime(out var dt)) ? dt : null;
                        history.Add(new FwNote(hv, hn, hd));
                    }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Values read before the failure are kept, and a matching history entry below still
            // replaces this message.
            notes = "не удалось прочитать файлы прошивки: " + ex.Message;
        }

        // Make sure the current version has an entry in the history (notes + the firmware file date).
        var current = history.FirstOrDefault(h => h.Version == version);
        // Example: project version 1.2 with a history holding only 1.1 gives [1.2, 1.1], with 1.2
        // dated by firmware.bin.
        if (current is not null)
            notes = current.Notes;
        else if (version is not null)
            history.Insert(0, new FwNote(version, notes ?? "", updated));

        return new PublishedFw(device, version, notes, size, updated, history);
    }

    /// <summary>Release notes for <paramref name="version"/> from the history, or null if unknown.</summary>
    public string? NotesFor(string? version) =>
        version is null ? null : History.FirstOrDefault(h => h.Version == version)?.Notes;
}
