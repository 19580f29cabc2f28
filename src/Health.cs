/*
 * Builds the server's self-check list and serves it at /health. RunAsync first runs a trivial
 * query against the database, then looks at the last device-state write error, then, outside the
 * self-hosted edition, the mailer's status, and finally the firmware folder. It adds one Check per
 * topic. Map runs the same checks on every request and answers 200 or 503 depending on AllOk.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Routing;

namespace RelayHub;

/// <summary>
/// Проверки собственного здоровья для админки и /health: отвечает ли база, записывается ли
/// состояние устройств, уходят ли письма, видно ли папку с прошивками.
/// Сбой базы не роняет саму проверку, а попадает в её результат.
/// </summary>
public static class Health
{
    public static readonly DateTime StartedAt = DateTime.UtcNow;

    /// <summary>
    /// Ok false is a failure that turns /health into 503; Warn with Ok true flags a problem for
    /// admins without failing the endpoint.
    /// </summary>
    public sealed record Check(string Name, bool Ok, bool Warn, string Text);

    public static async Task<List<Check>> RunAsync(AppDb db, Mailer mailer, string otaDir)
    {
        var checks = new List<Check>();

        string? dbError = null;
        try { await db.Database.ExecuteSqlRawAsync("SELECT 1"); }
        catch (Exception e) { dbError = e.GetType().Name + ": " + e.Message; }
        var devErr = DeviceSync.LastError;
        // A query failure takes precedence over a stored device-state write error, so at most one
        // "База" entry is added.
        checks.Add(dbError != null ? new Check("База", false, false, "не отвечает: " + dbError)
            : devErr != null ? new Check("База", false, false,
                "не удалось записать состояние устройств (" + Ago(devErr.Value.At) + "): " + devErr.Value.Error)
            : new Check("База", true, false, "в порядке"));

        if (!Edition.SelfHosted)
        {
            var m = mailer.Status();
            var lastSent = "последнее письмо ушло " + Ago(m.LastSentAt ?? DateTime.MinValue);
            if (m.LastSentAt == null) lastSent = "с запуска писем не было";
            // Branches go from most to least severe: no SMTP, daily limit reached, three or more
            // failures in a row, then a single failure newer than the last success, which only
            // warns.
            if (!m.Enabled)
                checks.Add(new Check("Почта", false, false, "SMTP не задан - регистрация и приглашения выключены"));
            else if (m.DailyLimitReached)
                checks.Add(new Check("Почта", false, false,
                    $"исчерпан суточный лимит ({m.DailyLimit} писем, MAIL_DAILY_LIMIT) - коды и приглашения не уходят; {lastSent}"));
            else if (m.FailStreak >= Mailer.FailStreakAlert)
                checks.Add(new Check("Почта", false, false,
                    $"не работает: {m.FailStreak} писем подряд не ушли, последняя ошибка {Ago(m.LastFailAt!.Value)}: {m.LastError}; {lastSent}"));
            else if (m.LastFailAt != null && (m.LastSentAt == null || m.LastFailAt > m.LastSentAt))
                checks.Add(new Check("Почта", true, true, $"последнее письмо не ушло {Ago(m.LastFailAt.Value)}: {m.LastError}; {lastSent}"));
            else
                checks.Add(new Check("Почта", true, false, "в порядке, " + lastSent));
        }

        // A missing folder only warns, so it never makes /health return 503.
        if (!Directory.Exists(otaDir))
            checks.Add(new Check("Прошивки", true, true, "папки " + otaDir + " нет - обновления по воздуху не раздаются"));

        return checks;
    }

    /// <summary>
    /// An empty list counts as healthy.
    /// </summary>
    public static bool AllOk(IEnumerable<Check> checks) => checks.All(c => c.Ok);

    public static void Map(WebApplication app, string otaDir) =>
        app.MapGet("/health", async (AppDb db, Mailer mailer) =>
        {
            var checks = await RunAsync(db, mailer, otaDir);
            var ok = AllOk(checks);
            // Check texts stay out of the public response; only status and version are returned.
            return Results.Json(new { status = ok ? "ok" : "fail", version = Hub.ServerVersion },
                statusCode: ok ? 200 : 503);
        });

    public static string Ago(DateTime utc)
    {
        var t = DateTime.UtcNow - utc;
        if (t.TotalMinutes < 1) return "только что";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes} мин назад";
        // For example, 90 minutes gives TotalHours 1.5 and "1 ч 30 мин назад"; 26 hours reaches
        // the next line as "1 д 2 ч назад".
        if (t.TotalDays < 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин назад";
        return $"{(int)t.TotalDays} д {t.Hours} ч назад";
    }
}

/// <summary>Состояние одного устройства.</summary>
public sealed record DeviceView(
    string ConnId, bool Online, bool IsRelay, bool Standalone, string ChipId, string Code,
    string Version, string Group, string Ip, DateTime Since, string OtaStatus, Battery Battery, string LanIp,
    bool? State = null, string Mode = null, int? PulseSec = null, string Cfg = null,
    string PendingCfg = null, string Network = "wifi", int Reconnects = 0)
{
    /// <summary>Без указанной сети считается Wi-Fi.</summary>
    public bool IsEthernet => Network == "ethernet";
}
