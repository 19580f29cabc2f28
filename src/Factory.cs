using Microsoft.EntityFrameworkCore;

namespace RelayHub;

/// <summary>Код, ключ и записанный чип (таблица factory).</summary>
public sealed class DeviceCode
{
    public string Code { get; set; } = "";
    public string Kind { get; set; } = "";
    public string KeyHash { get; set; } = "";
    public string ChipId { get; set; } = "";
    public string Mac { get; set; } = "";
    public System.DateTime CreatedAt { get; set; }
}

/// <summary>Запись в реестр с заводского приложения.</summary>
public sealed record FactoryCodeRequest(string? Kind, string? ChipId, string? Mac, bool? Replace);

/// <summary>Кем назвалась плата. Kind из реестра решает, чем она станет.</summary>
public sealed record DeviceAuth(string Code, string ChipId, string Kind)
{
    public bool IsRelay => Kind != "button";
    public string Network => Kind == "relay-eth" ? "ethernet" : "wifi";
}

/// <summary>
/// Коды устройств и ключи. Ключ показывается один раз при записи и на хабе только хешем, как пароль.
/// </summary>
public static class Factory
{
    public const int CodeLength = 12;
    public const int KeyLength = 32;
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private const string KeyAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>Ключ в базе лежит только в хешированном виде, как пароль.</summary>
    public static string KeyHash(string key) =>
        System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("key:" + key)));

    /// <summary>Пробелы и дефисы проглатываются - на плате показ разбит по четыре.</summary>
    public static string? Normalize(string? input)
    {
        if (input == null) return null;
        var code = new string([.. input.Where(c => c != '-' && !char.IsWhiteSpace(c))]).ToUpperInvariant();
        return IsCode(code) ? code : null;
    }

    public static bool IsCode(string s) => s.Length == CodeLength && s.All(c => Alphabet.Contains(c));

    public static string NewCode() => Random(Alphabet, CodeLength);
    public static string NewKey() => Random(KeyAlphabet, KeyLength);

    private static string Random(string alphabet, int length) =>
        new([.. System.Linq.Enumerable.Range(0, length).Select(_ => alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)])]);

    /// <summary>Короткий признак записи для логов. На экранах показывается весь код.</summary>
    public static string Short(string code) =>
        System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("log:" + code)))[..8].ToLowerInvariant();

    /// <summary>Интерфейс записи. Код кладется в реестр как есть, разбивка на четверки только в показе.</summary>
    public static void Map(WebApplication app, Hub hub, System.Func<HttpContext, IResult?> authorize, Microsoft.Extensions.Logging.ILogger log)
    {
        app.MapPost("/api/factory/codes", async (FactoryCodeRequest req, HttpContext ctx, AppDb db) =>
        {
            if (authorize(ctx) is { } denied) return denied;
            if (req.Kind == null || !Kinds.Contains(req.Kind)) return Error("kind: relay, relay-eth или button");
            var chip = req.ChipId?.Trim().ToLowerInvariant() ?? "";
            var mac = req.Mac?.Trim().ToLowerInvariant() ?? "";
            if (chip.Length is 0 or > 8 || !chip.All(System.Uri.IsHexDigit)) return Error("chipId - id чипа в шестнадцатеричном виде");

            // Повторная запись того же чипа только с явным replace.
            var previous = await db.DeviceCodes.FirstOrDefaultAsync(c => c.ChipId == chip);
            if (previous != null && req.Replace != true) return Error($"Плата {chip} уже записана под кодом {previous.Code} ({previous.Kind}). Новый код - replace", 409);
            if (previous != null)
            {
                db.DeviceCodes.Remove(previous);
                log.LogInformation("Реестр: плата {Chip} перешита, старый код {Old} больше не действует", chip, Factory.Short(previous.Code));
            }
            // Одна плата - один код и одно прежнее устройство в базе, не два.
            var stale = await db.Devices.FindAsync(chip);
            if (stale != null) db.Devices.Remove(stale);

            // Код выходит на бирку, его печатает человек; ключ - лист внутри коробки.
            for (var tries = 1; ; tries++)
            {
                var code = NewCode();
                if (tries > 10) return Error("Не удалось подобрать неповторяющийся код", 500);
                if (await db.DeviceCodes.AnyAsync(c => c.Code == code)) continue;

                var key = NewKey();
                db.DeviceCodes.Add(new DeviceCode { Code = code, Kind = req.Kind, KeyHash = Factory.KeyHash(key), ChipId = chip, Mac = mac, CreatedAt = System.DateTime.UtcNow });
                await db.SaveChangesAsync();
                if (previous != null) hub.Forget(chip);
                log.LogInformation("Реестр: {Kind} {Chip} - код {Code}", req.Kind, chip, Factory.Short(code));
                return Results.Ok(new { code, key });
            }
        });
    }

    public static readonly string[] Kinds = ["relay", "relay-eth", "button"];

    private static IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);
}

/// <summary>
/// Свои устройства в своей БД: запись кодов на линии, привязка к кабинету, сброс.
/// </summary>
public sealed class DbDeviceRegistry(IServiceProvider services, Microsoft.Extensions.Logging.ILogger log) : IDeviceRegistry
{
    public async System.Threading.Tasks.Task<DeviceAuth?> AuthenticateAsync(string code, string key, bool isRelay)
    {
        if (!Factory.IsCode(code) || key.Length != Factory.KeyLength) return null;
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDb>();
        var row = await db.DeviceCodes.AsNoTracking().FirstOrDefaultAsync(c => c.Code == code);

        // Кода нет в реестре: на своем сервере плата записывается при первом входе с тем ключом, что предъявила.
        if (row == null && Edition.SelfHosted) row = await RegisterAsync(db, code, key, isRelay);
        if (row == null) return null;
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Text.Encoding.ASCII.GetBytes(Factory.KeyHash(key)), System.Text.Encoding.ASCII.GetBytes(row.KeyHash))) return null;
        return new DeviceAuth(row.Code, row.ChipId, row.Kind);
    }

    /// <summary>
    /// Плата пришла впервые. Вид записи - реле или кнопка по ее прошивке, вместо id чипа - Short кода,
    /// ключ хешем.
    /// </summary>
    private async System.Threading.Tasks.Task<DeviceCode?> RegisterAsync(AppDb db, string code, string key, bool isRelay)
    {
        var row = new DeviceCode { Code = code, Kind = isRelay ? "relay" : "button", KeyHash = Factory.KeyHash(key), ChipId = Factory.Short(code), Mac = "", CreatedAt = System.DateTime.UtcNow };
        db.DeviceCodes.Add(row);
        try { await db.SaveChangesAsync(); }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException)
        {
            // Тот же код успела записать параллельная попытка входа - берем ее запись.
            db.ChangeTracker.Clear();
            return await db.DeviceCodes.AsNoTracking().FirstOrDefaultAsync(c => c.Code == code);
        }
        log.LogInformation("Новое устройство: {Kind} {Code} записано в реестр этого сервера", row.Kind, row.ChipId);
        return row;
    }

    public async System.Threading.Tasks.Task ResetAsync(string chipId)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDb>();
        var row = await db.Devices.FindAsync(chipId);
        if (row == null) return;
        if (row.OwnerUserId != null) log.LogInformation("{Chip}: сброс к заводским на устройстве - привязка к кабинету снята", chipId);
        await Devices.UnbindAsync(db, row);
        row.PendingCfg = null;
        await db.SaveChangesAsync();
    }
}
