/*
 * Implements the administrator-only HTTP endpoints for listing, creating, changing and removing
 * user accounts, plus the helpers the command-line tool uses to set an administrator password.
 * Every endpoint first calls RequireAdmin and returns its error result unchanged when the caller
 * is not a signed-in administrator. Relay access for operators is stored as UserDevice rows (user
 * id to chip id), and SetRelaysAsync replaces them as a whole set. Role and password changes end
 * the target user's sessions through Accounts.EndSessionsAsync.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace RelayHub;

// Управление аккаунтами. Пользователя заводит и удаляет только администратор.
public static class Users
{
    /// <summary>
    /// Serves both as the default login for the command-line tool and as the role value that grants
    /// administrator rights.
    /// </summary>
    public const string FirstAdmin = "admin";

    public static void Map(WebApplication app, Func<HttpContext, string> clientIp, ILogger log)
    {
        // Answers with every user, including the relays each one may use and a flag marking the
        // caller, plus the list of owned relay devices to choose from.
        app.MapGet("/api/users", async (HttpContext ctx, AppDb db) =>
        {
            var (admin, err) = await RequireAdmin(ctx, db);
            // When err is null, RequireAdmin has returned a user, so admin! below is non-null.
            if (err != null) return err;

            var users = await db.Users.AsNoTracking()
                .OrderBy(u => u.Role).ThenBy(u => u.Email).ToListAsync();
            // All access rows are loaded at once and grouped in memory; a user with no rows gets
            // an empty list from the lookup.
            var access = (await db.UserDevices.AsNoTracking().ToListAsync())
                .ToLookup(a => a.UserId, a => a.ChipId);
            var devices = await (from d in db.Devices.AsNoTracking()
                                 where d.OwnerUserId != null && d.IsRelay
                                 orderby d.Name
                                 select new { chipId = d.ChipId, name = d.Name }).ToListAsync();
            return Results.Ok(new
            {
                users = users.Select(u => new
                {
                    id = u.Id,
                    login = u.Email,
                    role = u.Role,
                    relays = access[u.Id].ToList(),
                    createdAt = u.CreatedAt,
                    you = u.Id == admin!.Id
                }),
                relays = devices
            });
        });

        app.MapPost("/api/users", async (UserRequest req, HttpContext ctx, AppDb db) =>
        {
            var (admin, err) = await RequireAdmin(ctx, db);
            if (err != null) return err;

            // A null result from NormalizeLogin means the login was rejected.
            var login = Accounts.NormalizeLogin(req.Login);
            if (login == null)
                return Error("Логин - латинские буквы, цифры и . _ - @, до 64 символов");
            var bad = Accounts.PasswordError(req.Password);
            if (bad != null) return Error(bad);
            if (req.Role != FirstAdmin && req.Role != "operator")
                return Error("Роль - admin или operator");

            // Duplicate logins are refused with 409 instead of reaching the database.
            if (await db.Users.AnyAsync(u => u.Email == login))
                return Error("Пользователь с таким логином уже есть", 409);

            var user = new User
            {
                Email = login,
                PasswordHash = Accounts.HashPassword(req.Password),
                Role = req.Role,
                CreatedAt = DateTime.UtcNow
            };
            db.Users.Add(user);
            // The user is saved first so that user.Id is assigned before the access rows reference
            // it.
            await db.SaveChangesAsync();

            // Relays sent for an admin are ignored; admins get no access rows. Left-out relays mean none.
            if (user.Role == "operator")
                await SetRelaysAsync(db, user.Id, req.Relays ?? []);

            log.LogInformation("{Ip}: {Admin} добавил пользователя {Login} ({Role})",
                clientIp(ctx), admin!.Email, login, user.Role);
            return Results.Ok(new { id = user.Id });
        });

        app.MapPost("/api/users/{id:long}", async (long id, UserRequest req, HttpContext ctx, AppDb db) =>
        {
            var (admin, err) = await RequireAdmin(ctx, db);
            if (err != null) return err;

            var user = await db.Users.FindAsync(id);
            if (user == null) return Error("Пользователь не найден", 404);

            // Set when a change must sign the user out everywhere.
            bool endSessions = false;
            if (req.Role != null && req.Role != user.Role)
            {
                if (req.Role != FirstAdmin && req.Role != "operator")
                    return Error("Роль - admin или operator");
                // Blocks the caller from changing their own role, so the last remaining
                // administrator cannot demote themselves.
                if (user.Id == admin!.Id)
                    return Error("Свою роль поменять нельзя: попросите другого администратора");
                user.Role = req.Role;
                endSessions = true;
            }
            if (req.Password != null)
            {
                var bad = Accounts.PasswordError(req.Password);
                if (bad != null) return Error(bad);
                user.PasswordHash = Accounts.HashPassword(req.Password);
                // Overwrites any earlier value, but the caller's own role cannot change, so the
                // result is still true exactly when another user's role or password changed.
                // Changing one's own password keeps one's own sessions.
                endSessions = user.Id != admin!.Id;
            }
            await db.SaveChangesAsync();

            // A null Relays leaves an operator's access unchanged, while an empty array clears it.
            if (user.Role == "operator" && req.Relays != null)
                await SetRelaysAsync(db, user.Id, req.Relays);
            // A user who is, or has just become, an admin loses all access rows.
            if (user.Role == FirstAdmin)
                await db.UserDevices.Where(a => a.UserId == user.Id).ExecuteDeleteAsync();

            if (endSessions) await Accounts.EndSessionsAsync(db, user.Id);

            log.LogInformation("{Ip}: {Admin} изменил пользователя {Login}",
                clientIp(ctx), admin!.Email, user.Email);
            return Results.Ok();
        });

        // Устройства удаляемого пользователя переходят к администратору.
        app.MapPost("/api/users/{id:long}/remove", async (long id, HttpContext ctx, AppDb db) =>
        {
            var (admin, err) = await RequireAdmin(ctx, db);
            if (err != null) return err;

            if (id == admin!.Id) return Error("Себя удалить нельзя");
            var user = await db.Users.FindAsync(id);
            if (user == null) return Error("Пользователь не найден", 404);

            // ExecuteUpdateAsync runs in the database immediately, so ownership moves to the
            // calling admin before the user row is deleted.
            await db.Devices.Where(d => d.OwnerUserId == id)
                .ExecuteUpdateAsync(s => s.SetProperty(d => d.OwnerUserId, admin.Id));
            db.Users.Remove(user);
            await db.SaveChangesAsync();

            log.LogInformation("{Ip}: {Admin} удалил пользователя {Login}",
                clientIp(ctx), admin.Email, user.Email);
            return Results.Ok();
        });
    }

    // Заменяет набор реле, доступных пользователю.
    static async Task SetRelaysAsync(AppDb db, long userId, string[] chips)
    {
        // ExecuteDeleteAsync runs at once and bypasses the change tracker. The new rows are then
        // added and saved separately.
        await db.UserDevices.Where(a => a.UserId == userId).ExecuteDeleteAsync();
        db.UserDevices.AddRange(chips.Select(c => new UserDevice { UserId = userId, ChipId = c }));
        await db.SaveChangesAsync();
    }

    // Задаёт пароль администратора (заводит его, если такого логина нет)
    // и сбрасывает сессии уже существовавшего.
    // Возвращает true, если администратор только что создан.
    public static bool SetAdminPassword(AppDb db, string login, string password)
    {
        // Matches the login exactly as given, with no normalization here.
        var admin = db.Users.FirstOrDefault(u => u.Email == login);
        bool created = admin == null;
        if (admin == null)
        {
            admin = new User { Email = login, CreatedAt = DateTime.UtcNow };
            db.Users.Add(admin);
        }
        admin.PasswordHash = Accounts.HashPassword(password);
        // Always sets the admin role, so an existing operator with this login is promoted.
        admin.Role = FirstAdmin;
        db.SaveChanges();
        // Only an existing account can have sessions; a newly created one has none.
        if (!created) db.Sessions.Where(s => s.UserId == admin.Id).ExecuteDelete();
        return created;
    }

    public static bool HasAdmin(AppDb db) => db.Users.Any(u => u.Role == FirstAdmin);

    static IResult Error(string text, int status = 400) =>
        Results.Json(new { error = text }, statusCode: status);

    /// <summary>
    /// Exactly one element of the tuple is non-null. The result is 401 when nobody is signed in and
    /// 403 for a non-admin.
    /// </summary>
    internal static async Task<(User?, IResult?)> RequireAdmin(HttpContext ctx, AppDb db)
    {
        var user = await Accounts.CurrentUserAsync(ctx, db);
        if (user == null) return (null, Error("Не выполнен вход", 401));
        if (user.Role != FirstAdmin) return (null, Error("Только для администратора", 403));
        return (user, null);
    }
}
