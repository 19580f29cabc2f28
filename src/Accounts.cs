/*
 * Handles the account life cycle for the relay service's HTTP API. Sign-up runs in two steps:
 * register stores a hashed code and the hashed password in an EmailCodes row and queues an e-mail,
 * then confirm turns that row into a User and opens a session. Login, the current-user check and
 * password change all rely on a random cookie token whose SHA-256 hex is the Sessions key. Three
 * AuthLimiter instances, created once in Map and captured by the handlers, keep failure and send
 * counters in memory. Purge and EndSessionsAsync are called from outside to delete expired or
 * per-user rows.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace RelayHub;

/// <summary>
/// Bound from the JSON body of register and login; at login the Email field is run through
/// NormalizeLogin, so on a self-hosted server it carries a login name rather than an address.
/// </summary>
public sealed record Credentials(string Email, string Password);
public sealed record ConfirmRequest(string Email, string Code);
public sealed record PasswordChange(string Current, string Password);

/// <summary>Регистрация, вход, сессии и настройки учётной записи.</summary>
public static class Accounts
{
    public const string CookieName = "telbetec_session";
    /// <summary>
    /// Shared by the register handler and PasswordError, so sign-up and password change accept the
    /// same lengths, 8 to 128 characters inclusive.
    /// </summary>
    public const int MinPasswordLength = 8;
    private const int MaxPasswordLength = 128;
    private const int MaxCodeAttempts = 5; // столько ошибок - и код больше не годится, регистрируйтесь заново
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);
    // Новый код на тот же адрес можно запросить не чаще, чем раз в минуту: против спама почтовика.
    private static readonly TimeSpan CodeResendAfter = TimeSpan.FromMinutes(1);
    /// <summary>
    /// A sliding lifetime: CurrentUserAsync pushes the expiry forward once less than half of it
    /// remains.
    /// </summary>
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);

    // Пароли - стандартный PBKDF2 из ASP.NET Core Identity; объект-пользователь тут только для API.
    private static readonly PasswordHasher<User> Hasher = new();

    public static void Map(WebApplication app, Mailer mailer, Func<HttpContext, string> clientIp, ILogger log)
    {
        // Login failures are counted under "ip:" and "email:" keys in this one limiter, so the
        // prefixes keep an address from colliding with an IP string; a successful login never
        // resets either counter.
        var loginFails = new AuthLimiter();                                          // неверные входы: 10 за 10 минут
        var codeSends = new AuthLimiter(10, TimeSpan.FromHours(1));                  // коды на случайные адреса: 10 в час с адреса
        var emailSends = new AuthLimiter(5, TimeSpan.FromHours(1));                  // коды на один адрес: 5 в час (чужой ящик спамом)

        // Защита сессии: API меняет состояние только запросом со своего сайта; чужая страница не ведёт Origin
        // в наш адрес, и браузер такой POST не пустит (cookie-сессия без этого - CSRF по полной).
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/api") && !HttpMethods.IsGet(ctx.Request.Method)
                && ctx.Request.Headers.Origin is { Count: > 0 } origin
                && (!Uri.TryCreate(origin.ToString(), UriKind.Absolute, out var o)
                    || !string.Equals(o.Authority, ctx.Request.Host.Value, StringComparison.OrdinalIgnoreCase)))
            { ctx.Response.StatusCode = 403; return; }
            await next();
        });

        // 1. Регистрация: код на почту, пароль пока только хэшем в записи кода (пользователя ещё нет).
        app.MapPost("/api/auth/register", async (Credentials req, HttpContext ctx, AppDb db) =>
        {
            // На самостоятельном сервере пользователей добавляет администратор.
            if (Edition.SelfHosted) return NoRegistration();
            // Без почты регистрировать некого: код некуда отправить.
            if (!mailer.Enabled) return Error("Регистрация временно недоступна", 503);
            var emailIn = NormalizeEmail(req.Email);
            if (emailIn is null) return Error("Проверьте email"); // проверяем формат и до лимита
            if (req.Password is not { Length: >= MinPasswordLength and <= MaxPasswordLength })
                return Error($"Пароль - от {MinPasswordLength} до {MaxPasswordLength} символов");
            // The IP comes from the callback passed into Map, so the limiter keys here depend on
            // how the host resolves the client address.
            var ip = clientIp(ctx);
            // Письма - в исходящую очередь, а не на ожидание почтового сервера: регистрация
            // отвечает сразу, письмо уходит следом.
            if (codeSends.IsBlocked(ip) || emailSends.IsBlocked(emailIn))
                return Error("Слишком много писем, попробуйте через час", 429);
            // Занятость проверяем до отправки письма.
            if (await db.Users.AnyAsync(u => u.Email == emailIn))
                return Error("Этот email уже зарегистрирован - войдите", 409);
            var now = DateTime.UtcNow;
            // There is at most one register row per address: a repeated request reuses and
            // overwrites it, which invalidates any earlier code.
            var row = await db.EmailCodes.FirstOrDefaultAsync(c => c.Email == emailIn && c.Purpose == "register");
            // Example: a code sent at 12:00:00 and a new request at 12:00:40 gives 40 s, less than
            // 60 s, so the request is refused and nothing changes.
            if (row is not null && now - row.SentAt < CodeResendAfter)
                return Error("Код уже отправлен, новый можно запросить через минуту", 429);
            if (mailer.DailyLimitReached())
                return Error("Регистрация временно недоступна, попробуйте позже", 503);
            // Only the hash of the code is stored. The plain code exists only in memory and in the
            // queued e-mail.
            if (row is null) { row = new() { Email = emailIn, Purpose = "register" }; db.EmailCodes.Add(row); }
            var code = Mailer.NewCode();
            row.CodeHash = Sha256(code);
            row.PasswordHash = Hasher.HashPassword(null!, req.Password);
            row.SentAt = now;
            row.ExpiresAt = now + CodeLifetime;
            // A fresh code restarts the MaxCodeAttempts budget.
            row.Attempts = 0;
            // When the queue refuses the message, the handler returns before SaveChangesAsync, so
            // it does not store the new code hash and does not count the send against either
            // limiter.
            if (!mailer.Enqueue(emailIn, code))
            {
                log.LogError("Почта: очередь писем переполнена, {Email} без кода", emailIn);
                return Error("Не удалось отправить письмо, попробуйте позже", 503);
            }
            await db.SaveChangesAsync();
            // The send counters are raised only after a successful save, so requests rejected
            // earlier in the handler do not use up the hourly budget.
            codeSends.Fail(ip);              // каждая отправка кода против перебора чужих адресов
            emailSends.Fail(emailIn);        // и счётчик на адрес - против спама в один ящик с разных ip
            log.LogInformation("{Ip}: регистрация {Email} - код поставлен в отправку", ip, emailIn);
            return Results.Ok(new { email = emailIn });
        });

        // 2. Подтверждение - код из письма: создаём пользователя, сразу входим.
        app.MapPost("/api/auth/confirm", async (ConfirmRequest req, HttpContext ctx, AppDb db) =>
        {
            if (Edition.SelfHosted) return NoRegistration();
            var email = NormalizeEmail(req.Email);
            // A missing code becomes an empty string and is hashed like any other input, so it
            // fails the comparison without a null check.
            var code = req.Code?.Trim() ?? "";
            var row = email is null ? null :
                await db.EmailCodes.FirstOrDefaultAsync(c => c.Email == email && c.Purpose == "register");
            // Expired rows, exhausted rows and addresses that fail normalization all get the same
            // reply, so the caller cannot tell these cases apart.
            if (row is null || row.ExpiresAt < DateTime.UtcNow || row.Attempts >= MaxCodeAttempts)
                return Error("Код устарел - зарегистрируйтесь ещё раз, придёт новый");
            // Both sides are 64-character hex strings, which FixedTimeEquals compares without
            // stopping early at the first differing byte.
            if (!SecretEquals(Sha256(code), row.CodeHash))
            {
                // Example: with 4 misses recorded, one more wrong code saves Attempts = 5 and
                // returns the "attempts over"; the next call is then stopped by the check above
                // even if the code is right.
                row.Attempts++;
                await db.SaveChangesAsync();
                // после MaxCodeAttempts промахов код больше не принимается - иначе перебор
                return Error(row.Attempts >= MaxCodeAttempts
                    ? "Неверный код. Попытки закончились - зарегистрируйтесь ещё раз"
                    : "Неверный код");
            }
            // Регистрацию начали двумя окнами одновременно - первое выиграло, тут окажется дубликат (был бы 500)
            if (await db.Users.AnyAsync(u => u.Email == email))
                return Error("Этот email уже зарегистрирован - войдите", 409);
            // The password hash computed at register time is moved over unchanged, so the plain
            // password never passes through confirm.
            var user = new User { Email = email, PasswordHash = row.PasswordHash, CreatedAt = DateTime.UtcNow };
            db.Users.Add(user);
            // The code row is removed in the same save that adds the user, so a code can create
            // only one account.
            db.EmailCodes.Remove(row);
            await db.SaveChangesAsync();
            log.LogInformation("{Ip}: зарегистрирован {Email}", clientIp(ctx), email);
            await StartSessionAsync(ctx, db, user);
            return Results.Ok(new { email });
        });

        // 3. Вход по паролю. Неверный пароль - общая фраза, без указания, что в ней неверно: адрес не опознаётся.
        app.MapPost("/api/auth/login", async (Credentials req, HttpContext ctx, AppDb db) =>
        {
            var ip = clientIp(ctx);
            var email = NormalizeLogin(req.Email);
            // The email key is checked only when the login normalized. A malformed login is then
            // limited by IP alone, but it still counts as a failure below.
            if (loginFails.IsBlocked("ip:" + ip) || email is not null && loginFails.IsBlocked("email:" + email))
                return Error("Слишком много неверных попыток, попробуйте через 10 минут", 429);
            var user = email is null ? null : await db.Users.FirstOrDefaultAsync(u => u.Email == email);
            // A missing user, a missing password and a wrong password all take the same branch and
            // return the same 401 message. SuccessRehashNeeded counts as success here, and the
            // stored hash is not updated.
            if (user is null || req.Password is null ||
                Hasher.VerifyHashedPassword(user, user.PasswordHash, req.Password) == PasswordVerificationResult.Failed)
            {
                loginFails.Fail("ip:" + ip);
                if (email is not null) loginFails.Fail("email:" + email);
                log.LogWarning("{Ip}: неверный вход {Email}", ip, email);
                return Error(Edition.SelfHosted ? "Неверный логин или пароль" : "Неверный email или пароль", 401);
            }
            await StartSessionAsync(ctx, db, user);
            log.LogInformation("{Ip}: вход {Email}", ip, email);
            return Results.Ok(new { email });
        });

        app.MapPost("/api/auth/logout", async (HttpContext ctx, AppDb db) =>
        {
            var token = ctx.Request.Cookies[CookieName];
            // Without a cookie no database call is made, but the cookie is still cleared below.
            if (token?.Length > 0)
            {
                var id = Sha256(token);
                await db.Sessions.Where(s => s.Id == id).ExecuteDeleteAsync();
            }
            // Delete is given the same options used when the cookie was set, including the Path
            // "/" and Secure flag, so the browser removes the same cookie.
            ctx.Response.Cookies.Delete(CookieName, CookieOptions(ctx, DateTime.UtcNow));
            return Results.Ok();
        });

        // 4. То, по чему сайт понимает, вошли ли: email нужен, чтобы написать "вы вошли как ...".
        app.MapGet("/api/me", async (HttpContext ctx, AppDb db) =>
        {
            var user = await CurrentUserAsync(ctx, db);
            return user is null ? Error("Не выполнен вход", 401)
                                : Results.Ok(new { email = user.Email,
                                                   // роль есть только на самостоятельном сервере, в облаке каждый - владелец
                                                   role = Edition.SelfHosted ? user.Role : "owner",
                                                   selfHosted = Edition.SelfHosted,
                                                   version = Hub.ServerVersion });
        });

        // Смена пароля на действующем: текущий проверяется заново (одна сессия не меняет учётку), новый - как при регистрации (от 8 символов). Остальные сессии заканчиваются: кто-то мог вести чужую.
        app.MapPost("/api/me/password", async (PasswordChange req, HttpContext ctx, AppDb db) =>
        {
            // Authentication goes through CurrentUserAsync, so this call may also extend the
            // session's lifetime before the password is checked.
            if (await CurrentUserAsync(ctx, db) is not { } user) return Error("Не выполнен вход", 401);
            var ip = clientIp(ctx);
            // This shares the login limiter's IP key, so wrong current passwords here and failed
            // logins add to one per-IP budget.
            if (loginFails.IsBlocked("ip:" + ip)) return Error("Слишком много неверных попыток, попробуйте через 10 минут", 429);
            if (req.Current is null || Hasher.VerifyHashedPassword(user, user.PasswordHash, req.Current) == PasswordVerificationResult.Failed)
            { loginFails.Fail("ip:" + ip); return Error("Текущий пароль неверный"); }
            if (PasswordError(req.Password) is { } err) return Error(err);
            user.PasswordHash = HashPassword(req.Password);
            var token = ctx.Request.Cookies[CookieName];
            // Without a token, current is an empty string, which matches no stored 64-character
            // Id, so every session of the user is deleted.
            var current = token?.Length > 0 ? Sha256(token) : "";
            // ExecuteDeleteAsync runs against the database at once, before SaveChangesAsync writes
            // the new hash. The session that made the request is kept.
            await db.Sessions.Where(s => s.UserId == user.Id && s.Id != current).ExecuteDeleteAsync();
            await db.SaveChangesAsync();
            log.LogInformation("{Ip}: {Email} сменил пароль", ip, user.Email);
            return Results.Ok();
        });
    }

    // Пароли - тот же формат, что у регистрации.
    public static string HashPassword(string password) => Hasher.HashPassword(null!, password);

    /// <summary>
    /// Null and out-of-range lengths both return the message; null means the password is
    /// acceptable.
    /// </summary>
    public static string? PasswordError(string? password) =>
        password is { Length: >= MinPasswordLength and <= MaxPasswordLength } ? null
            : $"Пароль - от {MinPasswordLength} до {MaxPasswordLength} символов";

    // На самостоятельном сервере регистрации нет: пользователей заводит администратор.
    private static IResult NoRegistration() => Error("Регистрации на этом сервере нет: пользователей добавляет администратор", 404);
    /// <summary>
    /// Cloud logins must be e-mail addresses; self-hosted logins use the looser name rules below.
    /// </summary>
    public static string? NormalizeLogin(string? login) => Edition.SelfHosted ? NormalizeLoginName(login) : NormalizeEmail(login);

    /// <summary>Имя для входа на самостоятельном сервере: латиница, цифры и символы @_-., до 64 символов (в облаке это - проверенный email).</summary>
    public static string? NormalizeLoginName(string? login)
    {
        // Example: " Admin_1 " becomes "admin_1" and is accepted; "ivan petrov" fails the loop
        // because of the space, and a 65-character name fails the length check.
        login = login?.Trim().ToLowerInvariant();
        if (login is not { Length: > 0 and <= 64 }) return null;
        foreach (var c in login)
            if (c is (< 'a' or > 'z') and (< '0' or > '9') and not ('@' or '_' or '-' or '.'))
                return null;
        return login;
    }

    /// <summary>Закончить все сессии пользователя.</summary>
    public static Task EndSessionsAsync(AppDb db, long userId) =>
        db.Sessions.Where(s => s.UserId == userId).ExecuteDeleteAsync();

    public static async Task<User?> CurrentUserAsync(HttpContext ctx, AppDb db)
    {
        var token = ctx.Request.Cookies[CookieName];
        // The session lookup hashes the raw cookie value, matching how StartSessionAsync stores
        // the Id.
        if (token is not { Length: > 0 }) return null;
        var now = DateTime.UtcNow;
        var session = await db.Sessions.FindAsync(Sha256(token));
        if (session is null || session.ExpiresAt < now) return null;
        // Renewal happens only when less than 15 days remain. For example, a session created on
        // day 0 expires on day 30; a request on day 16 (14 days left) moves the expiry to day 46
        // and re-sends the cookie, while a request on day 10 (20 left) writes nothing.
        if (session.ExpiresAt - now < SessionLifetime / 2)
        {
            session.ExpiresAt = now + SessionLifetime;   // свежая сессия - и cookie свежий следом
            await db.SaveChangesAsync();
            ctx.Response.Cookies.Append(CookieName, token, CookieOptions(ctx, session.ExpiresAt));
        }
        // A session whose user row no longer exists yields null, just as a missing session does.
        return await db.Users.FindAsync(session.UserId);
    }

    /// <summary>
    /// Synchronous and set-based: each ExecuteDelete removes expired rows in the database without
    /// loading them, so tracked entities in this context are not updated.
    /// </summary>
    public static void Purge(AppDb db)
    {
        var now = DateTime.UtcNow;
        db.Sessions.Where(s => s.ExpiresAt < now).ExecuteDelete();
        db.EmailCodes.Where(c => c.ExpiresAt < now).ExecuteDelete();
        db.Invites.Where(i => i.ExpiresAt < now).ExecuteDelete();
    }

    /// <summary>
    /// The caller must already have saved the user, because the session row stores user.Id.
    /// </summary>
    public static async Task StartSessionAsync(HttpContext ctx, AppDb db, User user)
    {
        // 32 случайных байта: в cookie - сам ключ, в базе - только его sha256 (утёкшая база не превратится в сессии)
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=')
                        .Replace('+', '-').Replace('/', '_');
        var now = DateTime.UtcNow;
        db.Sessions.Add(new Session { Id = Sha256(token), UserId = user.Id, CreatedAt = now,
                                      ExpiresAt = now + SessionLifetime });
        await db.SaveChangesAsync();
        ctx.Response.Cookies.Append(CookieName, token, CookieOptions(ctx, now + SessionLifetime));
    }

    // Secure-cookie - в облаке всегда, на самостоятельном сервере только при HTTPS (по HTTP браузер её не вернул бы)
    private static CookieOptions CookieOptions(HttpContext ctx, DateTime expires) => new()
    {
        HttpOnly = true, Secure = !Edition.SelfHosted || ctx.Request.IsHttps,
        SameSite = SameSiteMode.Lax, Path = "/", Expires = expires,
    };

    /// <summary>email приводится к каноническому виду, и только обычный адрес: он уходит в письмо.</summary>
    public static string? NormalizeEmail(string? email)
    {
        email = email?.Trim().ToLowerInvariant();
        if (email is not { Length: > 0 and <= 254 } || email.Contains(' ')) return null;
        // MailAddress разбирает адрес: разобранный должен совпасть с введённым целиком,
        // и разрешены только ящики с хостом из двух и больше частей.
        if (!MailAddress.TryCreate(email, out var a) || a.Address != email || !a.Host.Contains('.')) return null;
        return email;
    }

    // Ответы API: и обычные ошибки, и отказ входа - сайт показывает текст как есть ("email уже зарегистрирован - войдите")
    private static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);

    /// <summary>
    /// Produces 64 uppercase hex characters; these serve as Session.Id and as the stored code hash.
    /// </summary>
    public static string Sha256(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
    private static bool SecretEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}

/// <summary>Счётчик неверных попыток по ключу: maxFailures и больше за окно - блок до конца окна. В памяти, сброс при рестарте сервера - на это не опираться.</summary>
public sealed class AuthLimiter(int maxFailures = 10, TimeSpan? window = null)
{
    /// <summary>
    /// By default a key is blocked after 10 failures within 10 minutes of its first failure; the
    /// window does not slide with later failures.
    /// </summary>
    private readonly TimeSpan _window = window ?? TimeSpan.FromMinutes(10);
    /// <summary>
    /// Maps each key to the time of its first failure in the current window and the number of
    /// failures since then.
    /// </summary>
    private readonly Dictionary<string, (DateTime first, int count)> _fails = [];
    /// <summary>
    /// Every read and write of _fails takes this lock, because the limiters are shared across
    /// concurrent requests.
    /// </summary>
    private readonly Lock _sync = new();
    
    public bool IsBlocked(string key)
    {
        lock (_sync)
            return _fails.TryGetValue(key, out var v) && DateTime.UtcNow - v.first <= _window && v.count >= maxFailures;
    }

    public void Fail(string key)
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            // Each call sweeps the whole dictionary, so the key itself is dropped once its window
            // has expired and then starts again below at (now, 1).
            foreach (var (k, v) in _fails.ToArray()) if (now - v.first > _window) _fails.Remove(k);  // просевшие окна - в урну
            // Example with the defaults: the first failure at 12:00 starts the window, the tenth
            // before 12:10 makes IsBlocked true, and from 12:10 on it reads false again.
            _fails[key] = _fails.TryGetValue(key, out var cur) ? (cur.first, cur.count + 1) : (now, 1);
        }
    }
}
