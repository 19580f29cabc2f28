/*
 * Implements relay sharing between an owner and invited people, with access stored as UserDevices
 * rows. An owner's invite saves one Invite row per owner and address, holding a SHA-256 hash of a
 * random token, the chosen chipIds joined by commas and an expiry. The raw token goes only into
 * the queued letter. The recipient's page posts the token to info, then to accept when signed in
 * or to register when new; AcceptAsync turns the invite into access rows and deletes it. Owners
 * can also list people and invites, edit a person's relay set or drop an invite, and a recipient
 * can leave a relay. The two send limiters are created once in Map and shared by every request
 * through the handlers' closures.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;

namespace RelayHub;

/// Общие реле: своему человеку владелец выдаёт доступ к выбранным реле личным
/// приглашением. Принять может только тот, на чью почту пришло письмо: человек
/// заводит аккаунт или заходит в имеющийся с этим же email.
///
/// Общие реле - это строки UserDevices с его user_id,
/// те же, которые получила бы семья; снять доступ - удалить строки.
public static class Staff
{
    /// Просроченное приглашение считается ненайденным;
    /// на письмо человек может перейти позже, чем через неделю, - тогда приём
    /// честно ответит, что ссылка устарела.
    public static readonly TimeSpan InviteLifetime = TimeSpan.FromDays(7);

    /// Отправленное письмо можно обновить (повторно выдать доступ к другим
    /// реле) только спустя минуту: кнопка не должна превращаться в очередь писем.
    static readonly TimeSpan ResendAfter = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Registers every route; mailer, clientIp and log are captured by the handlers, as are the
    /// limiters and the URL prefix built here.
    /// </summary>
    public static void Map(WebApplication app, Mailer mailer,
        Func<HttpContext, string> clientIp, ILogger log)
    {
        /// Лимиты отправки писем: на владельца в сутки и на адрес в час.
        var ownerSends = new AuthLimiter(20, TimeSpan.FromDays(1));
        // emailSends is keyed by the normalized address alone, so sends to one address are counted
        // across all owners, while ownerSends uses an "owner:" prefix with the owner's id.
        var emailSends = new AuthLimiter(3, TimeSpan.FromHours(1));
        var publicUrl = (Environment.GetEnvironmentVariable("PUBLIC_URL")
            is { Length: > 0 } p ? p : "https://relays.example").TrimEnd('/');

        /// Cотрудники владельца и их реле, по строке на пару.
        app.MapGet("/api/staff", async (HttpContext ctx, AppDb db) =>
        {
            var owner = await Accounts.CurrentUserAsync(ctx, db);
            if (owner is null) return NotLoggedIn();

            // Yields one row per person and shared relay pair, limited to this owner's relays, so
            // other owners' shares never show here; the owner's own grants are left out.
            var rows = await (from d in db.Devices
                              where d.OwnerUserId == owner.Id && d.IsRelay
                              join a in db.UserDevices on d.ChipId equals a.ChipId
                              join u in db.Users on a.UserId equals u.Id
                              where u.Id != owner.Id
                              orderby u.Email, d.Name
                              select new { u.Id, u.Email, d.ChipId })
                             .ToListAsync();
            // Grouping by id and email folds the pairs into one entry per person;
            // Enumerable.GroupBy keeps source order inside a group, so each relay list stays
            // sorted by device name.
            var people = rows.GroupBy(x => (x.Id, x.Email))
                .OrderBy(g => g.Key.Email)
                .Select(g => new { id = g.Key.Id, email = g.Key.Email,
                    relays = g.Select(x => x.ChipId).ToList() })
                .ToList();

            var now = DateTime.UtcNow;
            // Only unexpired invites are listed, matching FindInvite, which also treats expired
            // ones as absent.
            var invites = await db.Invites
                .Where(i => i.OwnerUserId == owner.Id && i.ExpiresAt > now)
                .OrderByDescending(i => i.CreatedAt)
                .ToListAsync();

            // The owner's full relay list lets the client offer choices that are not yet shared.
            var mine = await db.Devices.AsNoTracking()
                .Where(d => d.OwnerUserId == owner.Id && d.IsRelay)
                .OrderBy(d => d.Name)
                .Select(d => new { d.ChipId, d.Name })
                .ToListAsync();

            return Results.Ok(new
            {
                people,
                invites = invites.Select(i => new { id = i.Id, email = i.Email,
                    relays = SplitRelays(i.Relays),
                    expiresAt = i.ExpiresAt }),
                devices = mine,
            });
        });

        /// Приглашение сотруднику: набор выбранных реле и письмо с кодом.
        /// Реле берутся только владельца; если вписан чужой chipId - 404.
        app.MapPost("/api/staff/invite", async (InviteRequest req,
                HttpContext ctx, AppDb db) =>
        {
            var owner = await Accounts.CurrentUserAsync(ctx, db);
            if (owner is null) return NotLoggedIn();
            // Checked first, so a disabled mailer refuses before any lookup or limiter work.
            if (!mailer.Enabled)
                return Error("Приглашения временно недоступны", 503);

            // NormalizeEmail yields null for an unusable address; the normalized value is then
            // compared with the owner's stored email to reject self-invites.
            var email = Accounts.NormalizeEmail(req.Email);
            if (email is null) return Error("Проверьте email", 400);
            if (email == owner.Email)
                return Error("Это ваш email: свои реле у вас и так есть", 400);

            // null means at least one chipId is not this owner's relay (404); an empty list means
            // nothing was chosen (400).
            var relays = await LoadRelays(db, owner, req.Relays);
            if (relays is null) return Error("Реле не найдено", 404);
            if (relays.Count == 0) return Error("Выберите хотя бы одно реле", 400);
            var ids = relays.Select(r => r.ChipId).ToList();

            /// Если у человека уже есть доступ ко всем выбранным реле,
            /// письмо не нужно.
            var existing = await db.Users.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Email == email);
            // Only a registered person can already hold access; the ids are distinct, so a count
            // equal to ids.Count means every chosen relay is held. For example, 3 chosen and 2
            // held still sends the letter.
            if (existing is not null)
            {
                var already = await db.UserDevices
                    .CountAsync(a => a.UserId == existing.Id && ids.Contains(a.ChipId));
                if (already == ids.Count)
                    return Error("У этого человека уже есть доступ к выбранным реле", 409);
            }

            var now = DateTime.UtcNow;
            // One row per owner and address: a repeat invite rewrites this row, replacing the
            // token hash, so an earlier link stops working.
            var row = await db.Invites.FirstOrDefaultAsync(
                i => i.OwnerUserId == owner.Id && i.Email == email);
            // CreatedAt is reset on every send, so the one-minute wait counts from the latest
            // letter.
            if (row is not null && now - row.CreatedAt < ResendAfter)
                return Error("Приглашение уже отправлено, новое можно отправить через минуту", 429);

            // The limiters are only checked here; a send is counted through Fail after it
            // succeeds, so refused or failed attempts use no quota.
            if (ownerSends.IsBlocked("owner:" + owner.Id)
                || emailSends.IsBlocked(email))
                return Error("Слишком много приглашений, попробуйте позже", 429);
            if (mailer.DailyLimitReached())
                return Error("Приглашения временно недоступны, попробуйте завтра", 503);

            var token = NewToken();
            if (row is null)
            {
                row = new Invite { OwnerUserId = owner.Id, Email = email };
                db.Invites.Add(row);
            }
            // Only the hash is stored; the token travels in the URL fragment, which browsers do
            // not send to the server, and the page posts it in the request body instead.
            row.TokenHash = Accounts.Sha256(token);
            // SplitRelays reads this comma-joined list back in info and in AcceptAsync.
            row.Relays = string.Join(',', ids);
            row.CreatedAt = now;
            row.ExpiresAt = now + InviteLifetime;

            var letter = new InviteLetter(owner.Email,
                publicUrl + "/cabinet/invite/#" + token,
                relays.OrderBy(r => r.Name).Select(r => RelayName(r.Name)).ToList());
            // The letter is queued before SaveChangesAsync, so a refused queue leaves the database
            // untouched and any previous token remains valid.
            if (!mailer.EnqueueInvite(email, letter))
                return Error("Не удалось отправить письмо, попробуйте позже", 503);

            // Saving assigns Id to a new row, which the response returns.
            await db.SaveChangesAsync();
            ownerSends.Fail("owner:" + owner.Id);
            emailSends.Fail(email);
            log.LogInformation("{Ip}: {Owner} пригласил {Email}: реле {Chips}",
                clientIp(ctx), owner.Email, email, row.Relays);
            return Results.Ok(new { id = row.Id });
        });

        app.MapPost("/api/staff/invites/{id:long}/remove", async (long id,
                HttpContext ctx, AppDb db) =>
        {
            var owner = await Accounts.CurrentUserAsync(ctx, db);
            if (owner is null) return NotLoggedIn();

            // Scoped to the owner, so a missing id and another owner's invite both give 0 deleted
            // rows and the same 404.
            return await db.Invites.Where(i => i.Id == id && i.OwnerUserId == owner.Id)
                .ExecuteDeleteAsync() == 0
                ? Error("Приглашение не найдено", 404)
                : Results.Ok();
        });

        app.MapPost("/api/staff/{id:long}", async (long id, StaffRelays req,
                HttpContext ctx, AppDb db) =>
        {
            var owner = await Accounts.CurrentUserAsync(ctx, db);
            if (owner is null) return NotLoggedIn();

            // mine stays a query and becomes a subquery of the next one, limiting edits to this
            // owner's relays and leaving other owners' shares untouched.
            var mine = db.Devices.Where(d => d.OwnerUserId == owner.Id && d.IsRelay)
                .Select(d => d.ChipId);
            var current = await db.UserDevices
                .Where(a => a.UserId == id && mine.Contains(a.ChipId))
                .ToListAsync();
            // Only someone who already holds at least one of the owner's relays can be edited, and
            // never the owner himself.
            if (current.Count == 0 || id == owner.Id)
                return Error("Сотрудник не найден", 404);

            // An empty or missing list yields no relays, so want is empty and every current row is
            // removed, which revokes the person entirely.
            var relays = await LoadRelays(db, owner, req.Relays);
            if (relays is null) return Error("Реле не найдено", 404);
            var want = relays.Select(r => r.ChipId).ToHashSet();

            // Works as a diff: current {A, B} and want {B, C} remove A, add C and leave B alone.
            db.UserDevices.RemoveRange(current.Where(a => !want.Contains(a.ChipId)));
            db.UserDevices.AddRange(want
                .Where(c => current.All(a => a.ChipId != c))
                .Select(c => new UserDevice { UserId = id, ChipId = c }));
            await db.SaveChangesAsync();
            log.LogInformation("{Ip}: {Owner} - реле сотрудника {Id}: {Count} шт.",
                clientIp(ctx), owner.Email, id, want.Count);
            return Results.Ok();
        });

        /// Сотрудник отдаёт реле владельца: только свою строку доступа,
        /// чужие доступы и само реле не трогаются; своё реле так не отдаётся.
        app.MapPost("/api/shared/{chipId}/leave", async (string chipId,
                HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);
            if (user is null) return NotLoggedIn();

            // Deletes only the caller's own row, and only when the device belongs to someone else;
            // an own relay, an unknown chipId or a relay not held all give 404.
            return await db.UserDevices
                .Where(a => a.UserId == user.Id && a.ChipId == chipId
                    && db.Devices.Any(d => d.ChipId == chipId && d.OwnerUserId != user.Id))
                .ExecuteDeleteAsync() == 0
                ? Error("Реле не найдено", 404)
                : Results.Ok();
        });

        /// Какое приглашение ждёт по этой ссылке: на какую почту послано и чьи
        /// реле.
        app.MapPost("/api/invite/info", async (InviteToken req, AppDb db) =>
        {
            // No sign-in is needed; the token alone reveals the address, the owner and whether an
            // account exists, which tells the page to offer sign-in or registration.
            var inv = await FindInvite(db, req.Token);
            if (inv is null) return NotFoundInvite();
            var owner = await db.Users.AsNoTracking().FirstAsync(x => x.Id == inv.OwnerUserId);
            var ids = SplitRelays(inv.Relays);
            // Names come from the current devices, so relays deleted or no longer owned since the
            // invite are omitted.
            var names = await db.Devices.AsNoTracking()
                .Where(d => d.OwnerUserId == inv.OwnerUserId && d.IsRelay && ids.Contains(d.ChipId))
                .OrderBy(d => d.Name)
                .Select(d => d.Name)
                .ToListAsync();
            var relays = names.Select(RelayName);
            /// Есть ли на этой почте аккаунт.
            var registered = await db.Users.AsNoTracking()
                .AnyAsync(x => x.Email == inv.Email);
            return Results.Ok(new { email = inv.Email, owner = owner.Email, relays, registered });
        });

        /// Приём приглашения тем аккаунтом, на чьё письмо оно отправлено.
        /// Возвращает число полученных реле.
        app.MapPost("/api/invite/accept", async (InviteToken req,
                HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);
            if (user is null) return NotLoggedIn();
            var inv = await FindInvite(db, req.Token);
            if (inv is null) return NotFoundInvite();

            // Acceptance is tied to the invited address, not to whoever holds the link.
            if (inv.Email != user.Email)
                return Error($"Приглашение отправлено на {inv.Email}, а вы вошли как {user.Email}. "
                    + "Выйдите и войдите с тем email, на который пришло письмо", 403);

            var count = await AcceptAsync(db, inv, user);
            log.LogInformation("{Ip}: {Email} принял приглашение: {Count} реле",
                clientIp(ctx), user.Email, count);
            return Results.Ok(new { count });
        });

        /// Новый аккаунт по приглашению: почта та, на которую пришло письмо.
        app.MapPost("/api/invite/register", async (InviteToken req,
                HttpContext ctx, AppDb db) =>
        {
            var inv = await FindInvite(db, req.Token);
            if (inv is null) return NotFoundInvite();

            var wrong = Accounts.PasswordError(req.Password);
            if (wrong is not null) return Error(wrong);
            // An existing account must sign in and use accept instead, so registration never
            // attaches the invite to someone else's password.
            if (await db.Users.AnyAsync(x => x.Email == inv.Email))
                return Error("Этот email уже зарегистрирован - войдите и примите приглашение", 409);

            var user = new User
            {
                Email = inv.Email,
                PasswordHash = Accounts.HashPassword(req.Password),
                CreatedAt = DateTime.UtcNow,
            };
            db.Users.Add(user);
            /// Код, выданный для регистрации на эту почту без приглашения:
            /// ссылка в письме - его замена.
            await db.EmailCodes.Where(c => c.Email == inv.Email).ExecuteDeleteAsync();
            // Saving first gives the new user an Id, which AcceptAsync needs for the UserDevices
            // rows.
            await db.SaveChangesAsync();

            var count = await AcceptAsync(db, inv, user);
            log.LogInformation("{Ip}: зарегистрирован {Email} по приглашению: {Count} реле",
                clientIp(ctx), user.Email, count);
            // The session starts only after the relays are granted.
            await Accounts.StartSessionAsync(ctx, db, user);
            return Results.Ok(new { email = user.Email, count });
        });
    }

    /// <summary>
    /// Adds missing rows and deletes the invite in one save, so a link works once. It returns all
    /// still-existing relays, held before or not: invite A, B, C with C deleted and A held adds B
    /// and returns 2.
    /// </summary>
    static async Task<int> AcceptAsync(AppDb db, Invite inv, User user)
    {
        /// Реле могли быть удалены, пока приглашение ждало: принимается ровно
        /// то, что ещё есть и что уже не полученное.
        var ids = SplitRelays(inv.Relays);
        var relays = await db.Devices
            .Where(d => d.OwnerUserId == inv.OwnerUserId && d.IsRelay && ids.Contains(d.ChipId))
            .Select(d => d.ChipId).ToListAsync();
        var has = await db.UserDevices
            .Where(a => a.UserId == user.Id && relays.Contains(a.ChipId))
            .Select(a => a.ChipId).ToListAsync();
        db.UserDevices.AddRange(relays.Except(has).Select(c =>
            new UserDevice { UserId = user.Id, ChipId = c }));
        db.Invites.Remove(inv);
        await db.SaveChangesAsync();
        return relays.Count;
    }

    /// <summary>
    /// RemoveEmptyEntries makes an empty string give an empty list instead of one blank chipId.
    /// </summary>
    static List<string> SplitRelays(string s) =>
        s.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// Название устройства в письмо и в приём: пока реле не названо, в базе
    /// пустая строка, и везде писалось бы без подписи.
    static string RelayName(string name) => string.IsNullOrEmpty(name) ? "Реле" : name;

    /// 256 случайных бит в URL-безопасной строке.
    static string NewToken() => Convert.ToBase64String(
        RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// Реле владельца по chipId; null, если не все нашлись.
    internal static async Task<List<Device>?> LoadRelays(
        AppDb db, User owner, string[]? chips)
    {
        // A null or empty request gives an empty list rather than null, so callers see "nothing
        // chosen", not "not found".
        if (chips is not { Length: > 0 }) return [];
        // Duplicates are dropped so the count check holds: ["A", "A"] becomes ["A"], and one found
        // device matches.
        var ids = chips.Distinct().ToList();
        var found = await db.Devices.AsNoTracking()
            .Where(d => d.OwnerUserId == owner.Id && d.IsRelay && ids.Contains(d.ChipId))
            .ToListAsync();
        // Any chipId that is not this owner's relay makes the whole request fail.
        return found.Count == ids.Count ? found : null;
    }

    /// Приглашение по токену; просроченное считается как не найденное.
    internal static async Task<Invite?> FindInvite(AppDb db, string? token)
    {
        // Empty or overlong tokens are rejected before hashing; NewToken's 32 bytes give 43
        // characters once padding is trimmed, within the 100 limit.
        if (token is not { Length: > 0 and <= 100 }) return null;
        var hash = Accounts.Sha256(token);
        var now = DateTime.UtcNow;
        // Looked up by hash, so the raw token is never compared or stored, and expiry is checked
        // in the same query.
        return await db.Invites.FirstOrDefaultAsync(i => i.TokenHash == hash && i.ExpiresAt > now);
    }

    internal static IResult NotFoundInvite() =>
        Error("Приглашение не найдено или устарело - попросите прислать новое", 404);

    static IResult NotLoggedIn() => Error("Не выполнен вход", 401);

    /// <summary>
    /// Every failure is JSON with a single error field, defaulting to status 400.
    /// </summary>
    static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);
}
