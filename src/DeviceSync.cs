/*
 * Keeps the Device rows in the database in step with the live state held by Hub. Load fills the
 * hub once from stored rows. Start runs a loop that flushes dirty states every 30 seconds, and on
 * shutdown it stops the hub and runs a final blocking flush. LastError records the outcome of the
 * most recent flush that had work to do.
 */
using Microsoft.EntityFrameworkCore;

namespace RelayHub;

public static class DeviceSync
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    public static (DateTime At, string Error)? LastError { get; private set; }

    // Одна запись за раз: последняя при остановке ждёт идущую по таймеру
    static readonly SemaphoreSlim Flushing = new(1, 1);

    /// <summary>
    /// Rows with an empty Code are skipped, and rows are passed newest LastSeen first. Battery data
    /// is restored only when both volts and state are present, and a missing BatteryAt falls back
    /// to LastSeen.
    /// </summary>
    public static void Load(AppDb db, Hub hub) => hub.Load(db.Devices
        .AsNoTracking().Where(d => d.Code != "")
        .OrderByDescending(d => d.LastSeen).AsEnumerable()
        .Select(d => new DeviceState(
            d.ChipId, d.Code, d.IsRelay, d.IsStandalone, d.Version, d.Ip, d.OtaStatus,
            d.BatteryVolts is { } v && d.BatteryState is { } st ? new Battery(v, st, d.BatteryAt ?? d.LastSeen) : null,
            d.LanIp, d.LastSeen, d.Cfg, d.PendingCfg, d.Network, d.OnlineSince,
            d.OfflineAt, d.ReconnectMarks)));

    public static void Start(WebApplication app, Hub hub, ILogger log)
    {
        var stopping = app.Lifetime.ApplicationStopping;
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Interval);
            try
            {
                // Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which
                // ends the loop quietly. Because each flush is awaited, a slow flush delays later
                // ticks instead of overlapping them.
                while (await timer.WaitForNextTickAsync(stopping))
                    await FlushAsync(app.Services, hub, log);
            }
            catch (OperationCanceledException) {}
        });

        // The shutdown callback blocks until the final flush finishes, so changes made since the
        // last tick are still written; a tick's flush still running is waited for first.
        stopping.Register(() =>
        {
            hub.ServerStopping();
            FlushAsync(app.Services, hub, log).GetAwaiter().GetResult();
        });
    }

    public static async Task FlushAsync(IServiceProvider services, Hub hub, ILogger log)
    {
        await Flushing.WaitAsync();
        var dirty = hub.TakeDirty();
        try
        {
            if (dirty.Count == 0) return;
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDb>();
            var ids = dirty.Select(d => d.ChipId).ToList();
            // Existing rows for all dirty chips are loaded in one query, and chips with no row get
            // a new Device.
            var rows = await db.Devices.Where(d => ids.Contains(d.ChipId))
                .ToDictionaryAsync(d => d.ChipId);
            foreach (var s in dirty)
            {
                if (!rows.TryGetValue(s.ChipId, out var row))
                {
                    row = new Device { ChipId = s.ChipId };
                    db.Devices.Add(row);
                }
                Apply(row, s);
            }
            await db.SaveChangesAsync();
            LastError = null;
        }
        catch (Exception e)
        {
            // Errors are stored and logged but never rethrown, so the timer loop keeps running
            // after a failed save; the chips stay dirty for the next flush.
            LastError = (DateTime.UtcNow, $"{e.GetType().Name}: {e.Message}");
            log.LogError(e, "Не удалось записать состояние {Count} устройств в базу", dirty.Count);
            hub.MarkDirty(dirty.Select(d => d.ChipId));
        }
        finally
        {
            Flushing.Release();
        }
    }

    static void Apply(Device row, DeviceState s)
    {
        row.Code = s.Code;
        row.IsRelay = s.IsRelay;
        row.IsStandalone = s.IsStandalone;
        row.Version = s.Version;
        row.Ip = s.Ip;
        row.LanIp = s.LanIp;
        row.OtaStatus = s.OtaStatus;
        row.BatteryVolts = s.Battery?.Volts;
        row.BatteryState = s.Battery?.State;
        row.BatteryAt = s.Battery?.At;
        row.LastSeen = s.LastSeen;
        row.Cfg = s.Cfg;
        row.PendingCfg = s.PendingCfg;
        // Network is overwritten only when the live state has a value, so a null in memory keeps
        // the stored one. Every other field, including a missing battery, is copied as it is.
        row.Network = s.Network ?? row.Network;
        row.OnlineSince = s.OnlineSince;
        row.OfflineAt = s.OfflineAt;
        row.ReconnectMarks = s.ReconnectMarks;
    }
}
