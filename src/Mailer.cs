/*
 * Queues login-code and invitation letters in a bounded in-memory channel and delivers them in the
 * background through the injected sender. Put writes to the channel and counts each queued letter
 * against a one-day limiter. ExecuteAsync reads the channel and starts each delivery on its own
 * task once one of four semaphore slots is free, then waits for started deliveries on shutdown.
 * DeliverAsync retries temporary failures and records each outcome in fields guarded by
 * _statusLock, and Status reads them as one snapshot. Without a sender nothing is queued and the
 * loop returns at once.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace RelayHub;

/// <summary>Фоновая отправка писем (коды входа, приглашения): очередь в памяти — вызов отдаётся мгновенно, отправка идёт
/// сама. Пока SMTP не настроен — писем нет. Четыре параллельных отправки (сверх — ждут свободного места);
/// временный сбой SMTP (4xx, таймаут, обрыв) — до трёх попыток с выдержкой; каждые три неудачи подряд — заметное
/// предупреждение в журнал.</summary>
public sealed class Mailer : BackgroundService
{
    /// <summary>
    /// With capacity 100, TryWrite in Put returns false when the channel is full, so the letter is
    /// dropped rather than waited on. A letter carries either Code or Invite, and Invite wins when
    /// both are set.
    /// </summary>
    private readonly Channel<(string Email, string? Code, InviteLetter? Invite)> _queue = Channel.CreateBounded<(string Email, string? Code, InviteLetter? Invite)>(100);
    /// <summary>
    /// Guards the four status fields below, which delivery tasks write concurrently and Status
    /// reads.
    /// </summary>
    private readonly Lock _statusLock = new();
    private readonly ILogger _log;
    private readonly IMailSender? _sender;
    private readonly int _dailyLimit;
    private readonly AuthLimiter _daily;

    /// <summary>Сколько письм отправляется одновременно: на 10 пользователей достаточно (выше — риск лимита почтового сервиса).</summary>
    private const int Parallel = 4;
    /// <summary>С какого по счёту подряд неудавшегося письма — заметное предупреждение в журнал (и сбой почты в /staff).</summary>
    public const int FailStreakAlert = 3;
    /// <summary>
    /// Counts letters in a row that failed for good; any successful send resets it to zero.
    /// </summary>
    private int _failStreak;
    private DateTime? _lastSentAt;      // UTC
    private DateTime? _lastFailAt;
    private string? _lastError;

    public Mailer(ILoggerFactory lf, IMailSender? sender = null)
    {
        _log = lf.CreateLogger("Mail");
        _sender = sender;
        // A missing, non-numeric, zero or negative value gives 60: for example, "abc" or "0" both
        // yield 60, while "200" yields 200.
        _dailyLimit = int.TryParse(Environment.GetEnvironmentVariable("MAIL_DAILY_LIMIT"), out var d) && d > 0 ? d : 60;
        _daily = new AuthLimiter(_dailyLimit, TimeSpan.FromDays(1));
    }

    /// <summary>SMTP настроен — показывать ли кнопку «Переотправить код» (сервер сам знает, слать или нет).</summary>
    public bool Enabled => _sender is not null;

    /// <summary>Шестизначный код входа — уходит письмом.</summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

    /// <summary>Письма на сегодня не идут, если исчерпан суточный лимит (<c>MAIL_DAILY_LIMIT</c>, по умолчанию 60 — бережём
    /// лимит почтового сервиса и качество на 10 пользователях). Наступил — в журнал «критично» каждый раз, для тревоги.</summary>
    public bool DailyLimitReached()
    {
        if (!_daily.IsBlocked("all")) return false;
        // This is logged on every call that finds the limit reached, not just the first.
        _log.LogCritical("Почта: исчерпан суточный лимит писем ({Limit}, MAIL_DAILY_LIMIT) - до завтра писем не будет", _dailyLimit);
        return true;
    }

    /// <summary>В очередь без блокировки; очередь переполнена (или заглушка)? — <c>false</c>.</summary>
    public bool Enqueue(string email, string code) => Put(email, code, null);

    /// <summary>Письмо-приглашение в очередь (тот же порядок, ретраи и суточный лимит, что у кодов).</summary>
    public bool EnqueueInvite(string email, InviteLetter invite) => Put(email, null, invite);

    private bool Put(string email, string? code, InviteLetter? invite)
    {
        // A rejected letter is not counted, so the daily count grows only for letters actually
        // queued.
        if (_sender is null || !_queue.Writer.TryWrite((email, code, invite))) return false;
        _daily.Fail("all");       // счётчик x/DailyLimit на /staff: сколько писем поставлено в очередь сегодня
        return true;
    }

    /// <summary>Состояние для /staff: последние удачная отправка и сбой (UTC).</summary>
    public sealed record MailStatus(bool Enabled, DateTime? LastSentAt, DateTime? LastFailAt, string? LastError, int FailStreak,
        bool DailyLimitReached, int DailyLimit);

    public MailStatus Status()
    {
        // The snapshot is built inside the lock so the sent time, failure time, error and streak
        // all belong to the same moment.
        lock (_statusLock) return new MailStatus(Enabled, _lastSentAt, _lastFailAt, _lastError, _failStreak,
            _daily.IsBlocked("all"), _dailyLimit);
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        var sender = _sender;
        if (sender is null) return;       // заглушка: писем нет — мимо
        // Each delivery holds one slot until it ends, so at most four run at once, and the loop
        // stops reading the channel while all four are busy.
        using var slots = new SemaphoreSlim(Parallel);
        var running = new List<Task>();
        try
        {
            // ReadAllAsync throws OperationCanceledException when stop fires, and the catch below
            // swallows only that case.
            await foreach (var (email, code, invite) in _queue.Reader.ReadAllAsync(stop))
            {
                await slots.WaitAsync(stop);
                // Pruning finished tasks keeps the list from growing with every letter; only
                // unfinished ones matter to the final WhenAll.
                running.RemoveAll(t => t.IsCompleted);
                running.Add(Task.Run(async () =>
                {
                    try { await DeliverAsync(sender, email, code, invite, stop); }
                    finally { slots.Release(); }
                }, CancellationToken.None));   // у разовой отправки свой жизненный цикл: не оборвать её посреди отсылки — иначе пользователь ждёт код зря
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        // При остановке сервера: начатые отправки дождаться.
        await Task.WhenAll(running);
    }

    /// <summary>Пауза между попытками отправки одного письма — временные сбои (4xx, занятый сервер) обычно отпускают за минуту.</summary>
    private static readonly TimeSpan[] RetryDelays = [TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(30)];

    private async Task DeliverAsync(IMailSender sender, string email, string? code, InviteLetter? invite, CancellationToken stop)
    {
        // attempt indexes RetryDelays: failures on attempts 0 and 1 wait 5 s and 30 s, and attempt
        // 2 counts as final, so a letter gets at most three tries.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The code! assertion holds because Enqueue is the only path without an invite,
                // and it always passes a code.
                if (invite is not null) await sender.SendInviteAsync(email, invite, stop);
                else await sender.SendCodeAsync(email, code!, stop);
                lock (_statusLock) { _failStreak = 0; _lastSentAt = DateTime.UtcNow; }
                _log.LogInformation(invite is not null ? "Приглашение отправлено: {Email}" : "Письмо с кодом отправлено: {Email}", email);
                return;
            }
            // При остановке сервера — тихо выйти: это не сбой почты (иначе в /staff и журнале — ложный сбой).
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                // Авторизация, постоянный отказ сервера (5xx) и ошибка формата — повторы не помогут; остальное обычно скоро отпускает.
                var final = e is AuthenticationException || (e is SmtpCommandException smtp && (int)smtp.StatusCode >= 500)
                            || e is FormatException || attempt >= RetryDelays.Length;
                // N is shown one-based, so the first try is logged as attempt 1.
                _log.Log(final ? LogLevel.Error : LogLevel.Warning, "Письмо для {Email} не отправлено (попытка {N}{Final}): {Type}: {Error}",
                    email, attempt + 1, final ? ", больше не пытаемся" : "", e.GetType().Name, e.Message);
                if (final)
                {
                    int streak;
                    // The streak is copied inside the lock so the alert check uses the value this
                    // failure produced.
                    lock (_statusLock) { streak = ++_failStreak; _lastFailAt = DateTime.UtcNow; _lastError = e.GetType().Name + ": " + e.Message; }
                    // This alerts at streaks of 3, 6, 9 and so on, not at every failure past
                    // three.
                    if (streak % FailStreakAlert == 0)
                        _log.LogCritical("Почта не работает: {N} писем подряд не отправлено, последняя ошибка {Type}: {Error}", streak,
                            e.GetType().Name, e.Message);
                    return;
                }
                // Cancellation during the pause returns without counting a failure, like the
                // shutdown case above.
                try { await Task.Delay(RetryDelays[attempt], stop); }
                catch (OperationCanceledException) { return; }
            }
        }
    }
}
