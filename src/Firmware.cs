/*
 * Gathers the published firmware state of one device from three optional files in its OTA folder:
 * a project file for the version and notes, the binary for size and UTC write time, and a history
 * array. Read fills local values step by step and stops at the first read or parse failure,
 * keeping what it already read. It then reconciles the current version with the history, so the
 * history always lists that version when one is known. The self-hosted edition serves what is
 * published through Firmware, and FirmwareMirror fills the folder from the cloud's catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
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

/// <summary>Прошивки своего сервера: каналы, project.json и управление для администратора.</summary>
public static class Firmware
{
    /// <summary>The channels that Hub.FwChannel yields.</summary>
    public static readonly string[] Channels = ["relay", "relay-eth", "button"];

    /// <summary>
    /// Answers GET /ota/&lt;channel&gt;/project.json with what is published there, or 404 when
    /// nothing is. Returns false for every other request, which then goes on down the pipeline.
    /// </summary>
    public static async Task<bool> ServeProjectAsync(HttpContext ctx, string otaDir)
    {
        if (!HttpMethods.IsGet(ctx.Request.Method)
            || (ctx.Request.Path.Value ?? "").Split('/') is not ["", "ota", var channel, "project.json"]
            || !Channels.Contains(channel)) return false;
        var fw = PublishedFw.Read(otaDir, channel);
        ctx.Response.Headers.CacheControl = "no-cache";
        if (fw.Version == null) ctx.Response.StatusCode = StatusCodes.Status404NotFound;
        else await ctx.Response.WriteAsJsonAsync(new { version = fw.Version, notes = fw.Notes, size = fw.Size, updated = fw.Updated });
        return true;
    }

    /// <summary>Администратору: что выложено, и проверка источника сейчас.</summary>
    public static void Map(WebApplication app, string otaDir, Func<HttpContext, string> clientIp, ILogger log)
    {
        app.MapGet("/api/firmware", async (HttpContext ctx, AppDb db) =>
        {
            var (_, err) = await Users.RequireAdmin(ctx, db);
            return err ?? Results.Ok(List(otaDir));
        });

        // The same pass as the hourly one, on a mirror of its own; passes never overlap.
        app.MapPost("/api/firmware/check", async (HttpContext ctx, AppDb db, ILogger<FirmwareMirror> mirrorLog) =>
        {
            var (admin, err) = await Users.RequireAdmin(ctx, db);
            if (err != null) return err;
            log.LogInformation("{Ip}: {Admin} - проверка новых прошивок", clientIp(ctx), admin!.Email);
            await new FirmwareMirror(otaDir, mirrorLog).CheckAsync(ctx.RequestAborted);
            return Results.Ok(List(otaDir));
        });
    }

    static IEnumerable<object> List(string otaDir) => Channels.Select(ch => PublishedFw.Read(otaDir, ch))
        .Select(f => new { channel = f.Device, version = f.Version, notes = f.Notes, size = f.Size, updated = f.Updated });
}

/// <summary>
/// Своя установка берёт прошивки из каталога облака (FIRMWARE_URL): при запуске и раз в час.
/// Недоступный источник или испорченный файл - предупреждение в журнал, прежние файлы остаются.
/// </summary>
public sealed class FirmwareMirror(string otaDir, ILogger<FirmwareMirror> log) : Microsoft.Extensions.Hosting.BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };
    /// <summary>One pass at a time, hourly or asked for, so two never write the same files.</summary>
    private static readonly SemaphoreSlim Pass = new(1, 1);

    private readonly string _source = (Environment.GetEnvironmentVariable("FIRMWARE_URL") is { Length: > 0 } url
        ? url : "https://" + DeviceCfg.DefaultHost).TrimEnd('/');

    /// <summary>One entry of the cloud's /downloads/firmware.json.</summary>
    private sealed record CatalogEntry(string? Channel, string? Version, string? File, long? Size);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do await CheckAsync(stoppingToken);
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Replaces each channel's firmware.bin and project.json whose catalog version differs from the
    /// published one. Failures are logged and never thrown, except cancellation.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct)
    {
        await Pass.WaitAsync(ct);
        try
        {
            var catalog = await Http.GetFromJsonAsync<List<CatalogEntry>>(_source + "/downloads/firmware.json", ct) ?? [];
            foreach (var f in catalog)
            {
                if (f.Channel is not { } channel || !Firmware.Channels.Contains(channel) || f.Version == null
                    || f.Version == PublishedFw.Read(otaDir, channel).Version) continue;
                try
                {
                    var bytes = await Http.GetByteArrayAsync(_source + "/downloads/firmware/" + Uri.EscapeDataString(f.File ?? ""), ct);
                    if (bytes.LongLength != f.Size)
                        throw new InvalidDataException($"{bytes.LongLength} байт вместо {f.Size}");
                    var dir = Path.Combine(otaDir, channel);
                    Directory.CreateDirectory(dir);
                    Replace(Path.Combine(dir, "firmware.bin"), bytes);
                    Replace(Path.Combine(dir, "project.json"), JsonSerializer.SerializeToUtf8Bytes(new { version = f.Version }));
                    log.LogInformation("Прошивки: {Channel} обновлена до {Version} ({Size} байт)", channel, f.Version, bytes.LongLength);
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    log.LogWarning("Прошивки: {Channel} {Version} не загружена: {Error}", channel, f.Version, e.Message);
                }
            }
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            log.LogWarning("Прошивки: каталог {Url} недоступен: {Error}", _source, e.Message);
        }
        finally { Pass.Release(); }
    }

    // Пишется рядом и переносится: раздача не увидит файл наполовину
    private static void Replace(string path, byte[] data)
    {
        File.WriteAllBytes(path + ".new", data);
        File.Move(path + ".new", path, overwrite: true);
    }
}
