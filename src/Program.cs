/*
 * Builds and runs the web host. It first settles the edition, registers the SQLite database, mail
 * and firmware services, and migrates the database and loads devices into the hub before any
 * request is served. It then assembles the middleware in order: forwarded-header rewriting,
 * WebSockets, the edition's firmware handler, the history.json block, OTA files, cabinet redirect
 * and pages, and downloads. After that come the mapped endpoints. Routes differ by edition:
 * /stats, downloads and the firmware catalog exist only when not self-hosted, while user and
 * firmware management exist only when self-hosted. ClientIp keys every per-address limit and log
 * line, and Same compares secrets.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RelayHub;

public class Program
{
    public static int Main(string[] args) => Run(args);

    /// <summary>
    /// Returns a process exit code. The admin-password command is handled and returned from before
    /// any host is built; otherwise the host runs until shutdown and 0 is returned.
    /// </summary>
    private static int Run(string[] args)
    {
        // Runs before every read of Edition.SelfHosted below, including the admin-password branch.
        RelayHub.Edition.Prepare(args);
        if (args is { Length: >= 1 } && args[0] == "admin-password") return RelayHub.AdminCli.Run(args);

        var builder = WebApplication.CreateBuilder(args);
        // Each of these takes effect only when the process is started by that service manager, so
        // both can be registered at once.
        builder.Host.UseWindowsService(o => o.ServiceName = "TelbetecServer");
        builder.Host.UseSystemd();
        // Default providers are removed, so output goes only to the single-line console and, when
        // self-hosted with DATA_DIR set, the file logger.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o =>
        {
            o.SingleLine = true;
            o.TimestampFormat = "yyyy-MM-dd HH:mm:ss ";
        });
        // Своя установка: журнал ещё и в папку logs внутри DATA_DIR.
        if (RelayHub.Edition.SelfHosted
            && Environment.GetEnvironmentVariable("DATA_DIR") is { Length: > 0 } logsHome)
            builder.Logging.AddProvider(new RelayHub.FileLoggerProvider(Path.Combine(logsHome, "logs")));
        // Framework categories are cut to warnings so per-request and per-query traces do not fill
        // the log.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Logging.AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning);

        // База пользователей (SQLite).
        string dbPath = RelayHub.AppDb.DefaultPath();
        // GetFullPath turns a bare file name into a rooted path, so GetDirectoryName never yields
        // an empty string for CreateDirectory; the folder must exist before SQLite opens the file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        builder.Services.AddDbContext<RelayHub.AppDb>(o => o.UseSqlite("Data Source=" + dbPath));

        // Почта: настройки SMTP из окружения.
        var (mail, mailError) = RelayHub.MailSettings.FromEnv();
        // Valid SMTP settings give an SMTP sender. No settings and no error in Development give
        // the log sender. Otherwise no IMailSender is registered, which later shows up as
        // Mailer.Enabled being false.
        if (mail != null)
            builder.Services.AddSingleton<RelayHub.IMailSender>(new RelayHub.SmtpSender(mail));
        else if (mailError == null && builder.Environment.IsDevelopment())
            builder.Services.AddSingleton<RelayHub.IMailSender, RelayHub.LogMailSender>();   // только dotnet run локально
        builder.Services.AddSingleton<RelayHub.Mailer>();
        // The hosted service is resolved from the singleton, so the background worker and every
        // injected Mailer are one instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<RelayHub.Mailer>());

        // OTA_DIR overrides the default "ota" folder beside the executable; both editions use this
        // path.
        string otaDir = Environment.GetEnvironmentVariable("OTA_DIR")
            ?? Path.Combine(AppContext.BaseDirectory, "ota");
        // Only the self-hosted edition creates the folder and fills it through FirmwareMirror;
        // otherwise a missing folder is only logged further down.
        if (RelayHub.Edition.SelfHosted)
        {
            Directory.CreateDirectory(otaDir);
            builder.Services.AddHostedService(sp => new RelayHub.FirmwareMirror(otaDir,
                sp.GetRequiredService<ILogger<RelayHub.FirmwareMirror>>()));
        }

        // The hub is built after Build because DbDeviceRegistry needs the finished service
        // provider.
        var app = builder.Build();
        var logger = app.Services.GetRequiredService<ILoggerFactory>();

        // Подключения приборов; реестр приборов хранится в БД.
        var hub = new RelayHub.Hub(logger.CreateLogger("Hub"),
            new RelayHub.DbDeviceRegistry(app.Services, logger.CreateLogger("Devices")));

        // Таблицы создаются при запуске, устаревшие данные убираются.
        using (var scope = app.Services.CreateScope())
        {
            // AppDb is scoped, so it is taken from a scope that is disposed before the server
            // starts.
            var db = scope.ServiceProvider.GetRequiredService<RelayHub.AppDb>();
            // Applies pending migrations, creating the database file on first start.
            db.Database.Migrate();
            // WAL mode is stored in the database file and lets readers run alongside a writer.
            db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");
            // Purge runs before Load, so the hub is filled from data with stale rows already
            // removed.
            RelayHub.Accounts.Purge(db);
            RelayHub.DeviceSync.Load(db, hub);
            // The first administrator is created only when none exists. The password must pass the
            // same check as account passwords, and the login is always "admin". A bad or missing
            // password leaves the server running without an administrator.
            if (RelayHub.Edition.SelfHosted && !RelayHub.Users.HasAdmin(db))
            {
                var lg = logger.CreateLogger("Users");
                var pass = Environment.GetEnvironmentVariable("ADMIN_PASSWORD");
                if (pass is { Length: > 0 })
                {
                    var bad = RelayHub.Accounts.PasswordError(pass);
                    if (bad != null) lg.LogError("ADMIN_PASSWORD: {Error}", bad);
                    else
                    {
                        RelayHub.Users.SetAdminPassword(db, "admin", pass);
                        lg.LogInformation("Создан администратор «{Login}» с паролем из ADMIN_PASSWORD", "admin");
                    }
                }
                else lg.LogWarning("Администратора нет: задайте пароль командой «RelayHub admin-password» "
                    + "(Linux: sudo telbetec-server admin-password) или переменной ADMIN_PASSWORD");
            }
        }
        // Started only after the initial load, once the startup scope is disposed.
        RelayHub.DeviceSync.Start(app, hub, logger.CreateLogger("Devices"));

        // За прокси реальный IP приходит в X-Forwarded-For. Доверяем только прокси из частных сетей,
        // иначе кто угодно снаружи назовётся любым адресом и обойдёт лимиты на вход.
        var forward = new ForwardedHeadersOptions { ForwardedHeaders = ForwardedHeaders.XForwardedFor };
        // Each private range appears twice because dual-stack sockets report IPv4 proxies as
        // ::ffff:a.b.c.d. The mapped prefix is 96 bits plus the IPv4 prefix, so /8 becomes /104,
        // /12 becomes /108 and /16 becomes /112.
        foreach (var net in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16",
                                     "::ffff:10.0.0.0/104", "::ffff:172.16.0.0/108", "::ffff:192.168.0.0/112" })
            forward.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(net));
        // Placed first so every later ClientIp call sees the rewritten address; only
        // X-Forwarded-For is applied, not scheme or host.
        app.UseForwardedHeaders(forward);

        // Pings every 20 seconds and aborts a connection whose peer does not answer within another
        // 20.
        app.UseWebSockets(new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(20),
            KeepAliveTimeout = TimeSpan.FromSeconds(20),
        });
        // One limiter for all /ws connections; every successful TryAcquire is paired with a
        // Release in the handler's finally block.
        var limiter = new RelayHub.IpLimiter();
        var log = logger.CreateLogger("Http");

        if (RelayHub.Edition.SelfHosted)
            app.Use(async (ctx, next) =>
            {
                // A true result means the request was answered. Because this runs before the
                // history.json guard, that guard does not apply to what this handler serves.
                if (!await RelayHub.Firmware.ServeProjectAsync(ctx, otaDir))
                    await next();
            });

        // История сборок (ota/.../history.json) наружу не отдаётся.
        app.Use(async (ctx, next) =>
        {
            // StartsWithSegments matches /ota and /ota/… but not /otafoo. With the
            // case-insensitive suffix check, /ota/x/HISTORY.JSON is refused as well, before the
            // static handler below could serve it.
            if (ctx.Request.Path.StartsWithSegments("/ota")
                && ctx.Request.Path.Value!.EndsWith("/history.json", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            await next();
        });

        // Checked once at startup: a folder created later is not served until restart.
        if (Directory.Exists(otaDir))
        {
            // Прошивки отдаются без кэша.
            var content = new FileExtensionContentTypeProvider();
            // Extensions without a mapping are refused with 404 by the static handler, so .bin
            // must be listed.
            content.Mappings[".bin"] = "application/octet-stream";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(otaDir),
                RequestPath = "/ota",
                ContentTypeProvider = content,
                OnPrepareResponse = c =>
                {
                    // Firmware keeps the same URL across releases, so clients must revalidate to
                    // get the newest build.
                    c.Context.Response.Headers.CacheControl = "no-cache";
                    log.LogInformation("OTA: {Path} -> {Ip}", c.Context.Request.Path, ClientIp(c.Context));
                },
            });
            log.LogInformation("OTA: прошивки раздаются из {Dir}", otaDir);
        }
        else log.LogError("OTA: папки {Dir} нет - обновления по воздуху не раздаются", otaDir);

        // Сайт входа и кабинета - статика Astro из wwwroot/cabinet.
        string cabinetDir = Environment.GetEnvironmentVariable("CABINET_DIR")
            ?? Path.Combine(AppContext.BaseDirectory, "wwwroot", "cabinet");
        // A missing cabinet folder silently leaves /cabinet unserved; only the success case is
        // logged.
        if (Directory.Exists(cabinetDir))
        {
            var files = new PhysicalFileProvider(cabinetDir);
            // Путь к папке без слэша: браузер не может разрешить относительные пути,
            // поэтому добавляем слэш сами.
            app.Use(async (ctx, next) =>
            {
                var p = ctx.Request.Path;
                // Example: /cabinet/devices?x=1, where devices is a folder, is redirected to
                // /cabinet/devices/?x=1. A bare /cabinet has an empty rest, which names the folder
                // root, so it goes to /cabinet/.
                if (p.StartsWithSegments("/cabinet", out var rest) && !(rest.Value ?? "").EndsWith('/')
                    && files.GetDirectoryContents(rest.Value ?? "").Exists)
                {
                    ctx.Response.StatusCode = StatusCodes.Status301MovedPermanently;
                    ctx.Response.Headers.Location = p + "/" + ctx.Request.QueryString;
                    return;
                }
                await next();
            });
            // Слэш добавляет обработчик выше.
            app.UseDefaultFiles(new DefaultFilesOptions
            {
                FileProvider = files,
                RequestPath = "/cabinet",
                RedirectToAppendTrailingSlash = false,
            });
            // Default files rewrite /cabinet/…/ to its index file, which this handler then serves,
            // so the two must stay in this order.
            var ctype = new FileExtensionContentTypeProvider();
            ctype.Mappings[".webmanifest"] = "application/manifest+json";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = files,
                RequestPath = "/cabinet",
                ContentTypeProvider = ctype,
                OnPrepareResponse = c =>
                {
                    var h = c.Context.Response.Headers;
                    // Files under /cabinet/_astro are cached for a year (31536000 s) and marked
                    // immutable; every other page is revalidated on each visit.
                    h.CacheControl = c.Context.Request.Path.StartsWithSegments("/cabinet/_astro")
                        ? "public, max-age=31536000, immutable" : "no-cache";
                    // Browsers must use the declared Content-Type instead of guessing one from the
                    // content.
                    h.XContentTypeOptions = "nosniff";
                    // Наружу уходит только хост сайта, без пути
                    h["Referrer-Policy"] = "strict-origin-when-cross-origin";
                },
            });
            log.LogInformation("Кабинет: страницы раздаются из {Dir}", cabinetDir);

            // В своей установке корень сайта ведёт в кабинет, рядом раздаются остальные страницы.
            if (RelayHub.Edition.SelfHosted
                && Path.GetDirectoryName(Path.GetFullPath(cabinetDir).TrimEnd(Path.DirectorySeparatorChar)) is { } home)
            {
                // home is the parent of the cabinet folder. TrimEnd makes "…/wwwroot/cabinet/"
                // yield "…/wwwroot" rather than the cabinet folder itself.
                app.MapGet("/", () => Results.Redirect("/cabinet/"));
                // Serves files from home at the site root; /cabinet paths are answered earlier by
                // the handlers above.
                app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(home) });
            }
        }

        // Загрузки - статикой из папки downloads рядом с exe (кроме своей установки).
        string downloadsDir = Environment.GetEnvironmentVariable("DOWNLOADS_DIR")
            ?? Path.Combine(AppContext.BaseDirectory, "downloads");
        // Downloads are served only when not self-hosted, and only if the folder existed at
        // startup.
        if (!RelayHub.Edition.SelfHosted && Directory.Exists(downloadsDir))
        {
            var dl = new FileExtensionContentTypeProvider();
            // Each extension listed here would otherwise be refused with 404 or given a different
            // type.
            dl.Mappings[".deb"] = "application/vnd.debian.binary-package";
            dl.Mappings[".bin"] = "application/octet-stream";
            dl.Mappings[".sh"] = "text/plain; charset=utf-8";
            dl.Mappings[".exe"] = "application/vnd.microsoft.portable-executable";
            dl.Mappings[".yaml"] = "text/yaml; charset=utf-8";
            dl.Mappings[".yml"] = "text/yaml; charset=utf-8";
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(downloadsDir),
                RequestPath = "/downloads",
                ContentTypeProvider = dl,
                OnPrepareResponse = c =>
                {
                    var h = c.Context.Response.Headers;
                    // A segment such as /v12/ marks a versioned path cached for a year:
                    // /downloads/v3/a.deb matches, but /downloads/latest.deb and
                    // /downloads/v1.2/a.deb do not and are revalidated.
                    h.CacheControl = Regex.IsMatch(c.Context.Request.Path.Value ?? "", "/v[0-9]+/")
                        ? "public, max-age=31536000, immutable" : "no-cache";
                    h.XContentTypeOptions = "nosniff";
                },
            });
            log.LogInformation("Загрузки: раздаются из {Dir}", downloadsDir);
        }

        // Каталог опубликованных прошивок и их файлы по имени с номером версии.
        if (!RelayHub.Edition.SelfHosted)
        {
            // Channels with no published version are left out. The file name is
            // device-version.bin, the same form the route below accepts.
            app.MapGet("/downloads/firmware.json", () => Results.Json(RelayHub.Firmware.Channels
                    .Select(ch => PublishedFw.Read(otaDir, ch)).Where(f => f.Version != null)
                    .Select(f => new { channel = f.Device, version = f.Version, file = f.Device + "-" + f.Version + ".bin", size = f.Size, updated = f.Updated })));
            app.MapGet("/downloads/firmware/{name}", (string name, HttpContext ctx) =>
            {
                // Example: relay-eth-v2.1.bin gives group 1 "relay-eth" and group 2 "v2.1"; a name
                // outside the three devices or without a leading v is a 404.
                var m = Regex.Match(name, @"^(relay-eth|relay|button)-(v[0-9][A-Za-z0-9._-]*)\.bin$");
                if (!m.Success) return Results.NotFound();
                var f = PublishedFw.Read(otaDir, m.Groups[1].Value);
                var file = Path.Combine(otaDir, m.Groups[1].Value, "firmware.bin");
                // Only the currently published version is served. An older version's name gives
                // 404, because the bytes always come from <otaDir>/<device>/firmware.bin.
                if (f.Version != m.Groups[2].Value || !File.Exists(file)) return Results.NotFound();
                ctx.Response.Headers.CacheControl = "no-cache";
                // The requested name becomes the download file name, and range processing is off,
                // so the whole file is always sent.
                return Results.File(file, "application/octet-stream", name, enableRangeProcessing: false);
            });
        }

        // /stats защищен Basic-авторизацией: STATS_USER/STATS_PASSWORD, без пароля страница выключена.
        string statsUser = Environment.GetEnvironmentVariable("STATS_USER") is { Length: > 0 } u ? u : "admin";
        // An empty or unset password makes Check answer 404, which disables /stats and everything
        // else guarded by it.
        string statsPass = Environment.GetEnvironmentVariable("STATS_PASSWORD") ?? "";
        // One failure counter shared by /stats, /stats/ota and the factory routes that receive
        // Check.
        var authFails = new RelayHub.AuthLimiter();
        // Sixteen random bytes become 32 hex characters, new on every start. Forms opened before a
        // restart are therefore refused with the "page outdated" 400.
        var csrf = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));

        // Returns null when access is allowed, otherwise the response to send. A blocked address
        // is refused even with correct credentials. A missing or non-Basic header gets a 401
        // challenge without counting as a failure.
        IResult? Check(HttpContext ctx)
        {
            if (statsPass.Length == 0)
                return Results.Text("Страница выключена: не задан STATS_PASSWORD", statusCode: 404);
            string ip = ClientIp(ctx);
            if (authFails.IsBlocked(ip))
                return Results.Text("Слишком много неверных паролей, попробуйте через 10 минут", statusCode: 429);
            string header = ctx.Request.Headers.Authorization.ToString();
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string given;
                try
                {
                    // Substring(6) drops "Basic ". Malformed Base64 becomes an empty string and is
                    // counted as a failed attempt.
                    given = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    given = "";
                }
                // User and password are compared as one "user:password" string.
                if (Same(given, statsUser + ":" + statsPass)) return null;
                authFails.Fail(ip);
                log.LogWarning("{Ip}: неверный логин/пароль к /stats", ip);
            }
            // The UTF-8 charset asks browsers to encode credentials the way they are decoded
            // above.
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"relay-stats\", charset=\"UTF-8\"";
            return Results.StatusCode(401);
        }

        if (!RelayHub.Edition.SelfHosted)
        {
        app.MapGet("/stats", async (HttpContext ctx, RelayHub.AppDb db, RelayHub.Mailer mailer) =>
        {
            if (Check(ctx) is { } deny) return deny;
            // Inner join: only owned devices get an entry, mapping chip id to the owner's e-mail.
            var ownersByChip = await db.Devices.Where(d => d.OwnerUserId != null)
                .Join(db.Users, d => d.OwnerUserId, u => u.Id, (d, u) => new { d.ChipId, u.Email })
                .ToDictionaryAsync(x => x.ChipId, x => x.Email);
            var devices = hub.Devices();
            var relayFw = PublishedFw.Read(otaDir, "relay");
            var buttonFw = PublishedFw.Read(otaDir, "button");
            // The msg query value passes through Msg, so only "sent" and "offline" produce text;
            // anything else renders no message.
            return Results.Content(RelayHub.StatsPage.Render(devices, relayFw, buttonFw, csrf,
                Msg(ctx.Request.Query["msg"]), ownersByChip, PublishedFw.Read(otaDir, "relay-eth"),
                await RelayHub.Health.RunAsync(db, mailer, otaDir)),
                "text/html; charset=utf-8");
        });
        app.MapPost("/stats/ota", async (HttpContext ctx) =>
        {
            if (Check(ctx) is { } deny) return deny;
            var form = await ctx.Request.ReadFormAsync();
            // Checked after authentication, so a stale form from an authorised user gets 400
            // rather than 401.
            if (!Same(form["csrf"].ToString(), csrf)) return Results.Text("Страница устарела, откройте /stats заново", statusCode: 400);
            bool sent = await hub.RequestOtaAsync(form["id"].ToString());
            // Redirecting back to GET /stats means reloading the result page does not resend the
            // command.
            return Results.Redirect("/stats?msg=" + (sent ? "sent" : "offline"));
        });
        }

        app.Map("/ws", async (HttpContext ctx) =>
        {
            // Plain HTTP requests to /ws get 400 before any limiter slot is taken.
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }

            string ip = ClientIp(ctx);
            // A rejected request returns before the try block, so Release runs only for a slot
            // that was actually acquired, even when accepting or the hub throws.
            if (!limiter.TryAcquire(ip))
            {
                log.LogWarning("{Ip}: слишком много подключений, отказ", ip);
                ctx.Response.StatusCode = 429;
                return;
            }
            try
            {
                // The client's first requested subprotocol is echoed back; with none, the socket
                // is accepted without one.
                var protocols = ctx.WebSockets.WebSocketRequestedProtocols;
                using WebSocket socket = protocols.Count > 0
                    ? await ctx.WebSockets.AcceptWebSocketAsync(protocols[0])
                    : await ctx.WebSockets.AcceptWebSocketAsync();
                // Runs for the whole connection; RequestAborted ends it when the client goes away,
                // and the using disposes the socket afterwards.
                await hub.RunAsync(socket, ip, ctx.RequestAborted);
            }
            finally
            {
                limiter.Release(ip);
            }
        });

        RelayHub.Health.Map(app, otaDir);
        // The same singleton that runs as the hosted service; its Enabled flag reflects whether a
        // sender was registered.
        var accountMailer = app.Services.GetRequiredService<RelayHub.Mailer>();
        if (RelayHub.Edition.SelfHosted)
            log.LogInformation("Свой сервер {Version}{Built}: вход по логину, пользователей добавляет администратор",
                RelayHub.Hub.ServerVersion, RelayHub.Edition.Built ? "" : " (SELFHOSTED=1)");
        else if (mailError != null)
            log.LogCritical("Почта: {Error} - регистрация в кабинете выключена", mailError);
        else if (mail != null)
            log.LogInformation("Почта: SMTP {Host}:{Port}, от {From}", mail.Host, mail.Port, mail.From);
        else if (accountMailer.Enabled)
            log.LogWarning("Почта: SMTP не задан, разработка - коды пишутся в лог");
        else
            log.LogCritical("Почта: SMTP не задан - регистрация в кабинете выключена");
        // ClientIp is passed as a delegate so every module keys its limits by the same normalised
        // address.
        RelayHub.Accounts.Map(app, accountMailer, ClientIp, logger.CreateLogger("Accounts"));
        RelayHub.Devices.Map(app, hub, otaDir, ClientIp, logger.CreateLogger("Devices"));
        if (!RelayHub.Edition.SelfHosted)
        {
        RelayHub.Staff.Map(app, accountMailer, ClientIp, logger.CreateLogger("Staff"));
        }
        if (RelayHub.Edition.SelfHosted)
        {
        RelayHub.Users.Map(app, ClientIp, logger.CreateLogger("Users"));
        RelayHub.Firmware.Map(app, otaDir, ClientIp, logger.CreateLogger("Firmware"));
        }
        else
        {
        // The factory routes reuse Check, so they share the /stats credentials, enable switch and
        // failure limiter.
        RelayHub.Factory.Map(app, hub, Check, logger.CreateLogger("Factory"));
        }

        // Blocks until the host shuts down.
        app.Run();
        return 0;
    }

    /// <summary>
    /// An IPv4-mapped address such as ::ffff:a.b.c.d becomes a.b.c.d, so one client gets one
    /// limiter key whatever the socket family. A null address gives "unknown", which all such
    /// requests share.
    /// </summary>
    static string ClientIp(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip is { IsIPv4MappedToIPv6: true }) ip = ip.MapToIPv4();
        return ip?.ToString() ?? "unknown";
    }

    // Сравнение без утечки времени по длине совпавшего префикса
    static bool Same(string a, string b) =>
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(a)),
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(b)));

    // Сообщение на /stats после команды обновления.
    static string? Msg(string? code) => code switch
    {
        "sent" => "Команда на обновление отправлена. Результат появится в колонке «Обновление».",
        "offline" => "Устройство уже не в сети или его прошивка не умеет обновляться по воздуху.",
        _ => null,
    };

}
