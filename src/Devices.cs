/*
 * Registers the device endpoints of a user cabinet on the web app. They cover looking up and
 * claiming devices by code, listing them with stored and live state merged, relay commands,
 * settings and network changes, button pairing, code retrieval, renaming, unlinking, firmware
 * update requests and a server-sent event stream. Every handler first resolves the current user
 * and then narrows the device table through Managed (devices the cabinet owns or administers) or
 * Controlled (those plus link-granted relays), so the access rules live in those query builders.
 * Live values from the hub override stored columns when the hub knows the device, and
 * configuration changes are sent through hub.SetCfgAsync rather than written to the database.
 */
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;

namespace RelayHub;

public static class Devices
{
    /// <summary>
    /// Names longer than this are cut, not rejected, by CleanName.
    /// </summary>
    const int MaxNameLength = 40;

    // Устройства, которыми распоряжается кабинет: в Global - свои; в SelfHosted администратор видит все привязанные,
    // остальные - никакие
    public static IQueryable<Device> Managed(AppDb db, User u) =>
        Edition.SelfHosted
            ? (u.Role == "admin" ? db.Devices.Where(d => d.OwnerUserId != null) : db.Devices.Where(d => false))
            : db.Devices.Where(d => d.OwnerUserId == u.Id);

    // Чем кабинет управляет: в Global - свои устройства плюс реле, к которым дан доступ по ссылкам
    public static IQueryable<Device> Controlled(AppDb db, User u) =>
        IsOperator(u) ? Granted(db, u) :
        Edition.SelfHosted ? Managed(db, u) :
        db.Devices.Where(d => d.OwnerUserId == u.Id || (d.IsRelay && d.OwnerUserId != null &&
            db.UserDevices.Any(a => a.UserId == u.Id && a.ChipId == d.ChipId)));

    // Виденные по ссылкам, не свои - их список отдельно от своих
    public static IQueryable<Device> Shared(AppDb db, User u) =>
        Granted(db, u).Where(d => d.OwnerUserId != u.Id);

    /// <summary>
    /// Only owned relays count, so a grant that points at an unclaimed row or at a button never
    /// shows up. In the Global edition, Shared removes the user's own relays from this set.
    /// </summary>
    static IQueryable<Device> Granted(AppDb db, User u) => db.Devices.Where(d => d.IsRelay && d.OwnerUserId != null &&
            db.UserDevices.Any(a => a.UserId == u.Id && a.ChipId == d.ChipId));

    // Пользователь самостоятельного сервера, не администратор: управляет только тем, к чему получил доступ по ссылкам
    static bool IsOperator(User u) => Edition.SelfHosted && u.Role != "admin";

    // Устройство уже привязано к этому кабинету: при SelfHosted - к любому, иначе - к этому пользователю
    static bool IsMine(Device row, User u) => row?.OwnerUserId is long owner && (Edition.SelfHosted || owner == u.Id);

    /// <summary>
    /// Called once at startup. The two limiters and the local functions below are captured by every
    /// handler closure, so their counters span all requests for the life of the process. clientIp
    /// supplies the address used for limiting and logging, and otaDir is the folder read for
    /// published firmware versions.
    /// </summary>
    public static void Map(WebApplication app, Hub hub, string otaDir, Func<HttpContext, string> clientIp, ILogger log)
    {
        // Receives 10 and one hour. A miss is recorded under both a user: key and an ip: key, and
        // a block on either key stops the lookup, so changing only the account or only the address
        // does not get around it.
        var codeMisses = new AuthLimiter(10, TimeSpan.FromHours(1));
        // Keyed by chip id alone and shared by all users. Every accepted command is recorded with
        // Fail, so this works as a per-device command rate limit rather than a failure counter.
        var commands = new AuthLimiter(10, TimeSpan.FromSeconds(10));

        // Resolves typed input to a DeviceCode row and returns either the row or a ready error
        // result, never both. The block check runs before normalization, so a blocked caller gets
        // 429 even for a correct code. Only misses are counted; a hit leaves both counters alone.
        async Task<(DeviceCode Code, IResult Error)> FindCodeAsync(string input, User user, HttpContext ctx, AppDb db)
        {
            var ip = clientIp(ctx);

            if (codeMisses.IsBlocked("user:" + user.Id) || codeMisses.IsBlocked("ip:" + ip))
            {
                return (null, Error("Слишком много неверных кодов, попробуйте через час", 429));
            }

            // When Normalize yields null, the query is skipped and the input is counted as a miss,
            // like an unknown code.
            var code = Factory.Normalize(input);
            var found = code == null ? null : await db.DeviceCodes.AsNoTracking().FirstOrDefaultAsync(c => c.Code == code);

            if (found != null)
            {
                return (found, null);
            }

            codeMisses.Fail("user:" + user.Id);
            codeMisses.Fail("ip:" + ip);
            log.LogInformation("{Ip}: {Email} - неверный код устройства", ip, user.Email);
            // A self-hosted server only holds codes of devices that have already connected to it,
            // hence its different hint.
            return (null, Error(Edition.SelfHosted
                ? "Устройство с таким кодом ещё не подключалось к этому серверу. Укажите на нём адрес сервера (портал или страница настроек устройства), дождитесь подключения и повторите"
                : "Нет устройства с таким кодом. Код - 12 букв и цифр с наклейки устройства или со страницы его настроек", 404));
        }

        // Shared path for press and set. Access goes through Controlled, so link-granted users can
        // switch relays too. The throttle is checked only after the device is found and confirmed
        // as a relay, so unknown chips and buttons never consume a relay's allowance.
        async Task<IResult> CommandAsync(string chipId, string cmd, HttpContext ctx, AppDb db)
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            var row = await Controlled(db, user).AsNoTracking().FirstOrDefaultAsync(d => d.ChipId == chipId);

            if (row == null)
            {
                return Error("Устройство не найдено", 404);
            }

            if (!row.IsRelay)
            {
                return Error("Управлять можно только реле");
            }

            if (commands.IsBlocked(chipId))
            {
                return Error("Слишком часто, подождите несколько секунд", 429);
            }

            // Recorded before sending, so a command that ends up offline or standalone still uses
            // up the allowance.
            commands.Fail(chipId);

            // Every result other than Sent or Standalone, including an offline relay, maps to the
            // same 409.
            return await hub.CommandAsync(chipId, cmd) switch
            {
                CommandResult.Sent => Results.Ok(),
                CommandResult.Standalone => Error("Управление из кабинета - только в режиме Global", 409),
                _ => Error("Реле не в сети", 409)
            };
        }

        // Preview before claiming. Type and network are derived from the code kind, and status
        // comes from the live view. Owner and name are revealed only when the device already
        // belongs to this cabinet; a device owned elsewhere gets 409 instead of details.
        app.MapPost("/api/devices/lookup", async Task<IResult> (CodeRequest req, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            // Operators, meaning self-hosted non-admins, may neither look up nor claim devices.
            if (IsOperator(user))
            {
                return AdminOnly();
            }

            var (code, error) = await FindCodeAsync(req.Code, user, ctx, db);

            if (code == null)
            {
                return error;
            }

            var row = await db.Devices.AsNoTracking().FirstOrDefaultAsync(d => d.ChipId == code.ChipId);

            // A missing row and an unowned row both pass. A code can exist without a Devices row,
            // or the device may have been unlinked.
            if (row != null && row.OwnerUserId != null && !IsMine(row, user))
            {
                return AlreadyClaimed();
            }

            // The hub's in-memory view is absent when the device is not connected, so online and
            // standalone fall back to false and version to null.
            var live = hub.Devices().FirstOrDefault(d => d.ChipId == code.ChipId);
            var mine = IsMine(row, user);

            // Kind button yields type button and every other kind yields relay; only kind
            // relay-eth yields ethernet.
            return Results.Ok(new
            {
                device = new
                {
                    chipId = code.ChipId,
                    type = code.Kind == "button" ? "button" : "relay",
                    network = code.Kind == "relay-eth" ? "ethernet" : "wifi",
                    online = live?.Online ?? false,
                    version = live?.Version,
                    standalone = live?.Standalone ?? false,
                    owner = mine ? "you" : null,
                    name = mine ? row.Name : null
                }
            });
        });

        // Creates or takes over the Devices row for a code. The ownership check must reject a row
        // owned by another cabinet before any field is written. The row comes from FindAsync and
        // is therefore tracked, so SaveChangesAsync persists the edits below.
        app.MapPost("/api/devices/claim", async Task<IResult> (ClaimRequest req, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            if (IsOperator(user))
            {
                return AdminOnly();
            }

            var (code, error) = await FindCodeAsync(req.Code, user, ctx, db);

            if (code == null)
            {
                return error;
            }

            var row = await db.Devices.FindAsync(code.ChipId);

            if (row != null && row.OwnerUserId != null && !IsMine(row, user))
            {
                return AlreadyClaimed();
            }

            var isRelay = code.Kind != "button";

            // A device claimed before it ever connected gets a fresh row; LastSeen is set to now
            // because there is no earlier time.
            if (row == null)
            {
                row = new Device
                {
                    ChipId = code.ChipId,
                    Code = code.Code,
                    IsRelay = isRelay,
                    Network = code.Kind == "relay-eth" ? "ethernet" : null,
                    LastSeen = DateTime.UtcNow
                };
                db.Devices.Add(row);
            }

            // Re-claiming one's own device keeps the original ClaimedAt and owner. In SelfHosted
            // any owned row counts as mine, so an admin claiming an already linked device keeps
            // its existing owner id.
            if (!IsMine(row, user))
            {
                row.ClaimedAt = DateTime.UtcNow;
                row.OwnerUserId = user.Id;
            }

            // The stored code is refreshed from the matched DeviceCode row in both cases.
            row.Code = code.Code;
            // Name precedence is a non-blank requested name, then the existing name, then Реле or
            // Кнопка by type. For example, a name of three spaces cleans to null, so a new relay
            // gets Реле.
            row.Name = CleanName(req.Name) ?? row.Name ?? TypeName(isRelay);
            await db.SaveChangesAsync();
            // Logs the type name and chip id together with the caller's address and email.
            log.LogInformation("{Ip}: {Email} привязал {Type} {Chip}", clientIp(ctx), user.Email, TypeName(isRelay), code.ChipId);
            return Results.Ok(new { chipId = code.ChipId });
        });

        // Builds the cabinet's device list. Operators get only their granted relays with live
        // switch state. Everyone else gets every managed device with stored fields overlaid by the
        // live view, plus firmware status, button pairing, counts of grants and open invites, and
        // in the Global edition a separate list of relays shared with them.
        app.MapGet("/api/devices", async Task<IResult> (HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            // One snapshot of the hub's live devices, keyed by chip id, is reused for every row of
            // this response.
            var live = hub.Devices().ToDictionary(d => d.ChipId);

            if (IsOperator(user))
            {
                var granted = await Controlled(db, user).AsNoTracking().OrderBy(d => d.Name).ToListAsync();

                return Results.Ok(new
                {
                    devices = granted.Select(row =>
                    {
                        live.TryGetValue(row.ChipId, out var v);
                        // State, mode and pulse are reported only while online and are null
                        // otherwise, so an offline relay shows no switch state.
                        var on = v?.Online == true;

                        return new
                        {
                            chipId = row.ChipId,
                            type = "relay",
                            name = row.Name,
                            online = v?.Online ?? false,
                            control = v == null || !v.Online ? "offline" : v.Standalone ? "standalone" : "ok",
                            state = on ? v.State : null,
                            mode = on ? v.Mode : null,
                            pulseSec = on ? v.PulseSec : null
                        };
                    })
                });
            }

            // Managed rather than Controlled: relays of other owners granted to this user are
            // listed separately under shared.
            var rows = await Managed(db, user).AsNoTracking().ToListAsync();
            var relayIds = rows.Where(r => r.IsRelay).Select(r => r.ChipId).ToList();

            // Counts grant rows per owned relay, excluding grants to the current user. For
            // example, two other users granted relay A gives A the value 2.
            var sharedWith = await db.UserDevices.AsNoTracking()
                .Where(a => relayIds.Contains(a.ChipId) && a.UserId != user.Id)
                .GroupBy(a => a.ChipId)
                .Select(g => new { g.Key, N = g.Count() })
                .ToDictionaryAsync(g => g.Key, g => g.N);

            var invited = new Dictionary<string, int>();

            // Invites are only counted in the Global edition. In SelfHosted this dictionary stays
            // empty and every relay reports zero.
            if (!Edition.SelfHosted)
            {
                var now = DateTime.UtcNow;
                // Each invite stores its relays as a comma-separated chip list. Only unexpired
                // invites of this owner count, and a relay named in two invites gets 2.
                var invites = await db.Invites.AsNoTracking()
                    .Where(i => i.OwnerUserId == user.Id && i.ExpiresAt > now)
                    .Select(i => i.Relays)
                    .ToListAsync();

                foreach (var relays in invites)
                {
                    foreach (var chip in relays.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        invited[chip] = invited.GetValueOrDefault(chip) + 1;
                    }
                }
            }

            var published = new Dictionary<string, string>();
            // Maps a stored code to the first owned device with that code, skipping empty codes,
            // so codes listed on relays can be matched to the user's own buttons.
            var mineByCode = rows.Where(r => r.Code != "").GroupBy(r => r.Code).ToDictionary(g => g.Key, g => g.First());
            var pairOf = new Dictionary<string, string>();

            // Pairs each owned button with the first relay, in row order, whose current or pending
            // list holds its code. TryAdd keeps that first relay when several list the same
            // button. Codes with no owned button behind them stay unpaired.
            foreach (var relay in rows.Where(r => r.IsRelay))
            {
                foreach (var code in Links(relay, live.GetValueOrDefault(relay.ChipId)).Buttons)
                {
                    if (mineByCode.TryGetValue(code, out var button) && !button.IsRelay)
                    {
                        pairOf.TryAdd(button.ChipId, relay.ChipId);
                    }
                }
            }

            // Caches the published version per firmware channel for this request, so each channel
            // is read once however many devices share it.
            string Latest(bool isRelay, string network)
            {
                var channel = Hub.FwChannel(isRelay, network);

                if (!published.TryGetValue(channel, out var version))
                {
                    published[channel] = version = PublishedFw.Read(otaDir, channel).Version;
                }

                return version;
            }

            var list = new List<object>();

            foreach (var row in rows)
            {
                live.TryGetValue(row.ChipId, out var view);

                // A live battery reading wins. Otherwise the stored reading is used only when both
                // volts and state are present, with its time falling back to LastSeen.
                var battery = view?.Battery ?? (row.BatteryVolts is double volts && row.BatteryState != null
                    ? new Battery(volts, row.BatteryState, row.BatteryAt ?? row.LastSeen)
                    : null);
                var version = view?.Version ?? row.Version;
                var network = view?.Network ?? Hub.Network(row.Network);
                // Buttons have no link list: default leaves Buttons null and Pending false, and
                // both are read only for relays below.
                var links = row.IsRelay ? Links(row, view) : default;
                var online = view?.Online == true;

                // pair groups a relay with its buttons: a relay uses its own chip id, a paired
                // button uses its relay's id, and an unpaired button uses its own. never is true
                // when the device is not connected now and no version was ever stored. canUpdate
                // requires an online connection with a connection id and a known version.
                list.Add(new
                {
                    chipId = row.ChipId,
                    code = row.Code,
                    type = row.IsRelay ? "relay" : "button",
                    network,
                    name = row.Name,
                    pair = row.IsRelay ? row.ChipId : pairOf.GetValueOrDefault(row.ChipId) ?? row.ChipId,
                    online = view?.Online ?? false,
                    never = view == null && row.Version == null,
                    standalone = view?.Standalone ?? row.IsStandalone,
                    since = view?.Since ?? row.LastSeen,
                    version,
                    latest = Latest(row.IsRelay, network),
                    lanIp = view?.LanIp ?? row.LanIp,
                    otaStatus = view?.OtaStatus ?? row.OtaStatus,
                    battery = battery == null ? null : new { volts = battery.Volts, state = battery.State, at = battery.At },
                    canUpdate = view != null && view.Online && view.ConnId != null && version != null,
                    control = !row.IsRelay ? null : view == null || !view.Online ? "offline" : view.Standalone ? "standalone" : "ok",
                    state = online ? view.State : null,
                    mode = online ? view.Mode : null,
                    pulseSec = online ? view.PulseSec : null,
                    settings = DeviceCfg.ToJson(view != null ? view.Cfg : row.Cfg),
                    pendingSettings = DeviceCfg.ToJson(view != null ? view.PendingCfg : row.PendingCfg),
                    buttons = row.IsRelay
                        ? links.Buttons.Select(c => mineByCode.TryGetValue(c, out var b) && !b.IsRelay
                            ? new { code = c, chipId = b.ChipId, name = b.Name }
                            : new { code = c, chipId = (string)null, name = (string)null })
                        : null,
                    buttonsPending = row.IsRelay && links.Pending,
                    sharedWith = row.IsRelay ? sharedWith.GetValueOrDefault(row.ChipId) : 0,
                    invited = row.IsRelay ? invited.GetValueOrDefault(row.ChipId) : 0,
                    relay = row.IsRelay ? null : pairOf.GetValueOrDefault(row.ChipId)
                });
            }

            // SelfHosted responses carry no shared list.
            if (Edition.SelfHosted)
            {
                return Results.Ok(new { devices = list });
            }

            // Joins owner emails for relays granted to this user but owned by someone else, sorted
            // by name.
            var shared = await (from d in Shared(db, user)
                                join o in db.Users on d.OwnerUserId equals (long?)o.Id
                                orderby d.Name
                                select new { d.ChipId, d.Name, Owner = o.Email })
                .AsNoTracking()
                .ToListAsync();

            return Results.Ok(new
            {
                devices = list,
                shared = shared.Select(s =>
                {
                    live.TryGetValue(s.ChipId, out var v);
                    var on = v?.Online == true;

                    return new
                    {
                        chipId = s.ChipId,
                        type = "relay",
                        name = s.Name,
                        owner = s.Owner,
                        online = v?.Online ?? false,
                        control = v == null || !v.Online ? "offline" : v.Standalone ? "standalone" : "ok",
                        state = on ? v.State : null,
                        mode = on ? v.Mode : null,
                        pulseSec = on ? v.PulseSec : null
                    };
                })
            });
        });

        // PRESS carries no argument. For set, on maps to SET:1 and off to SET:0; a missing on
        // gives 400 without touching the limiter or the database.
        app.MapPost("/api/devices/{chipId}/press", Task<IResult> (string chipId, HttpContext ctx, AppDb db) =>
            CommandAsync(chipId, "PRESS", ctx, db));

        app.MapPost("/api/devices/{chipId}/set", Task<IResult> (string chipId, SetRequest req, HttpContext ctx, AppDb db) =>
            req.On is bool on
                ? CommandAsync(chipId, on ? "SET:1" : "SET:0", ctx, db)
                : Task.FromResult(Error("Укажите on")));

        // Collects only the request fields that are present into config keys and sends them
        // through the hub; the database row is not edited here. Relays accept mode and pulse,
        // buttons accept sleep, fields that do not fit the device type are ignored, and an empty
        // change set is rejected.
        app.MapPost("/api/devices/{chipId}/settings", async Task<IResult> (string chipId, SettingsRequest req, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            var row = await Managed(db, user).AsNoTracking().FirstOrDefaultAsync(d => d.ChipId == chipId);

            if (row == null)
            {
                return Error("Устройство не найдено", 404);
            }

            var changes = new Dictionary<string, string>();

            if (req.AutoUpdate is bool auto)
            {
                // Auto-update applies to both relays and buttons and is stored as 1 or 0.
                changes["auto"] = auto ? "1" : "0";
            }

            if (row.IsRelay)
            {
                if (req.Mode != null)
                {
                    if (req.Mode != "trigger" && req.Mode != "impulse")
                    {
                        return Error("Режим - trigger или impulse");
                    }

                    changes["mode"] = req.Mode;
                }

                // Pulse length in seconds, 1 to 3600 inclusive; 0 or 3601 is rejected before
                // anything is sent.
                if (req.PulseSec is int pulse)
                {
                    if (pulse < 1 || pulse > 3600)
                    {
                        return Error("Длительность импульса - от 1 до 3600 секунд");
                    }

                    changes["pulse"] = pulse.ToString();
                }
            }
            else if (req.SleepMin is int sleep)
            {
                // Sleep in minutes from 0 to 1440, the length of a day. A relay request carrying
                // SleepMin ignores it.
                if (sleep < 0 || sleep > 1440)
                {
                    return Error("Сон - от 0 до 1440 минут (0 - не засыпать)");
                }

                changes["sleep"] = sleep.ToString();
            }

            if (changes.Count == 0)
            {
                return Error("Нечего менять");
            }

            // Unknown means the hub does not know the chip and is reported as a device that never
            // connected. Other results map through Status to sent, queued or unchanged.
            var result = await hub.SetCfgAsync(chipId, changes);

            if (result == CfgResult.Unknown)
            {
                return NeverConnected(row);
            }

            log.LogInformation("{Ip}: {Email} - настройки {Chip}: {Changes} ({Result})", clientIp(ctx), user.Email, chipId, DeviceCfg.Format(changes), result);
            return Results.Ok(new { status = Status(result) });
        });

        // Applies a network mode and server address to a whole group at once: the addressed
        // device, the relays it is linked to, and every owned button linked to those relays. A
        // relay and its buttons are therefore moved together. Each member gets the same change set
        // and reports its own status.
        app.MapPost("/api/devices/{chipId}/link", async Task<IResult> (string chipId, LinkRequest req, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            var rows = await Managed(db, user).AsNoTracking().ToListAsync();
            var row = rows.FirstOrDefault(d => d.ChipId == chipId);

            if (row == null)
            {
                return Error("Устройство не найдено", 404);
            }

            var live = hub.Devices().ToDictionary(d => d.ChipId);
            // For a button, this is every owned relay whose current or pending list contains the
            // button's code. A button on no relay forms a group of itself.
            var relays = row.IsRelay
                ? new List<Device> { row }
                : rows.Where(r => r.IsRelay && Links(r, live.GetValueOrDefault(r.ChipId)).Buttons.Contains(row.Code)).ToList();
            // Keyed by chip id, so a button linked to several relays in the group is sent the
            // change only once.
            var members = new Dictionary<string, Device> { [row.ChipId] = row };

            foreach (var relay in relays)
            {
                members[relay.ChipId] = relay;

                foreach (var code in Links(relay, live.GetValueOrDefault(relay.ChipId)).Buttons)
                {
                    var button = rows.FirstOrDefault(x => x.Code == code && !x.IsRelay);

                    if (button != null)
                    {
                        members[button.ChipId] = button;
                    }
                }
            }

            var changes = new Dictionary<string, string>();

            if (req.Global is bool global)
            {
                // True maps to g and false to s.
                changes["net"] = global ? "g" : "s";
            }

            if (req.Server != null)
            {
                // Checked after normalization: at most 63 characters, with no whitespace, control
                // characters or semicolons.
                var server = DeviceCfg.NormalizeServer(req.Server);

                if (server.Length > DeviceCfg.MaxServerLength)
                {
                    return Error("Адрес сервера - не длиннее 63 символов");
                }

                if (server.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == ';'))
                {
                    return Error("В адресе сервера не должно быть пробелов");
                }

                changes["srv"] = server;
            }

            if (changes.Count == 0)
            {
                return Error("Нечего менять");
            }

            var statuses = new Dictionary<string, string>();

            foreach (var member in members.Values)
            {
                // A device unknown to the hub is marked never instead of failing the request, so
                // the other members still get the change.
                var result = await hub.SetCfgAsync(member.ChipId, changes);
                statuses[member.ChipId] = result == CfgResult.Unknown ? "never" : Status(result);
            }

            log.LogInformation("{Ip}: {Email} - связь {Chips}: {Changes}", clientIp(ctx), user.Email, string.Join(",", members.Keys), DeviceCfg.Format(changes));
            return Results.Ok(new { devices = statuses });
        });

        // Adds or removes one button code in a relay's list and sends the whole new list as btn.
        // The base list is the pending list when one is waiting, else the applied one, so
        // consecutive edits build on each other before the relay confirms.
        app.MapPost("/api/devices/{chipId}/buttons", async Task<IResult> (string chipId, ButtonsRequest req, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            var relay = await Managed(db, user).AsNoTracking().FirstOrDefaultAsync(d => d.ChipId == chipId);

            if (relay == null)
            {
                return Error("Устройство не найдено", 404);
            }

            if (!relay.IsRelay)
            {
                return Error("Кнопки подключаются к реле");
            }

            var buttons = Links(relay, hub.Devices().FirstOrDefault(d => d.ChipId == chipId)).Buttons.ToList();

            // add may be the chip id of a button in this cabinet or a printed code. The chip id
            // path skips FindCodeAsync and so is not counted by the wrong-code limiter.
            if (req.Add is string add)
            {
                string code;
                var own = await Managed(db, user).AsNoTracking().FirstOrDefaultAsync(d => d.ChipId == add && !d.IsRelay);

                if (own != null)
                {
                    code = own.Code;
                }
                else
                {
                    // A typed code is accepted when it exists and is of kind button; that button
                    // does not have to belong to the user.
                    var (found, error) = await FindCodeAsync(add, user, ctx, db);

                    if (found == null)
                    {
                        return error;
                    }

                    if (found.Kind != "button")
                    {
                        return Error("Это код реле, а не кнопки");
                    }

                    code = found.Code;
                }

                if (buttons.Contains(code))
                {
                    return Error("Эта кнопка уже подключена к реле", 409);
                }

                // At most 8 buttons per relay. The duplicate check comes first, so re-adding an
                // existing code gives 409 even at the limit.
                if (buttons.Count >= DeviceCfg.MaxButtons)
                {
                    return Error("К реле можно подключить до 8 кнопок");
                }

                buttons.Add(code);
            }
            else if (req.Remove is string remove)
            {
                // The removal key is normalized the same way as added codes, falling back to the
                // raw text when Normalize yields null.
                if (!buttons.Remove(Factory.Normalize(remove) ?? remove))
                {
                    return Error("Такой кнопки у реле нет", 404);
                }
            }
            else
            {
                return Error("Укажите add или remove");
            }

            // Removing the last button sends btn with an empty value.
            var result = await hub.SetCfgAsync(chipId, new Dictionary<string, string> { ["btn"] = string.Join(',', buttons) });

            if (result == CfgResult.Unknown)
            {
                return NeverConnected(relay);
            }

            log.LogInformation("{Ip}: {Email} - кнопки реле {Chip}: {Count} шт. ({Result})", clientIp(ctx), user.Email, chipId, buttons.Count, result);
            return Results.Ok(new { status = Status(result) });
        });

        // Код устройства - по отдельному запросу, без кеширования
        app.MapPost("/api/devices/{chipId}/code", async Task<IResult> (string chipId, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            // Managed only, so a link-granted user cannot read the code.
            var row = await Managed(db, user).AsNoTracking().FirstOrDefaultAsync(d => d.ChipId == chipId);

            if (row == null)
            {
                return Error("Устройство не найдено", 404);
            }

            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Ok(new { code = row.Code });
        });

        // server-sent events - идентификаторы изменившихся устройств кабинета
        app.MapGet("/api/events", async (HttpContext ctx, AppDb db) =>
        {
            // Streams change notifications for devices under Controlled. The hub's Changed handler
            // filters by the set captured at connect time and writes into a queue bounded at 64
            // that drops the oldest id when full, so a slow client loses old notifications instead
            // of blocking the hub. After 25 seconds without an event, a comment line is sent
            // instead.
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                ctx.Response.StatusCode = 401;
                return;
            }

            // Состав берётся на старте подключения
            var mine = (await Controlled(db, user).Select(d => d.ChipId).ToListAsync()).ToHashSet();
            var queue = Channel.CreateBounded<string>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest });

            ctx.Response.Headers.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-store";
            // X-Accel-Buffering: no asks a reverse proxy such as nginx not to buffer. Together
            // with disabling response buffering, this lets each frame reach the client on flush.
            ctx.Response.Headers["X-Accel-Buffering"] = "no";
            ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpResponseBodyFeature>()?.DisableBuffering();

            void OnChanged(string chip)
            {
                if (mine.Contains(chip))
                {
                    queue.Writer.TryWrite(chip);
                }
            }

            // Subscribed before the first write so that no change after the opening frame is
            // missed. The finally block removes the handler on every exit, including client
            // disconnect, so the hub does not keep calling into a finished request.
            hub.Changed += OnChanged;

            try
            {
                var ct = ctx.RequestAborted;

                // The opening comment frame sends the headers and the first bytes at once.
                await ctx.Response.WriteAsync(": ok\n\n", ct);
                await ctx.Response.Body.FlushAsync(ct);

                while (!ct.IsCancellationRequested)
                {
                    // A fresh linked source each round fires on client disconnect or after 25
                    // seconds, whichever comes first.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    wait.CancelAfter(TimeSpan.FromSeconds(25));

                    string frame;

                    try
                    {
                        var chip = await queue.Reader.ReadAsync(wait.Token);
                        frame = $"event: change\ndata: {chip}\n\n";
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // Only the timeout lands here. A disconnect does not match the filter and
                        // ends the loop in the outer catch.
                        frame = ": ping\n\n";
                    }

                    await ctx.Response.WriteAsync(frame, ct);
                    await ctx.Response.Body.FlushAsync(ct);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                hub.Changed -= OnChanged;
            }
        });

        app.MapPost("/api/devices/{chipId}/rename", async Task<IResult> (string chipId, NameRequest req, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            // Tracked query, without AsNoTracking, so the new name is saved.
            var row = await Managed(db, user).FirstOrDefaultAsync(d => d.ChipId == chipId);

            if (row == null)
            {
                return Error("Устройство не найдено", 404);
            }

            // Blank names are rejected, and names longer than 40 characters are cut to 40.
            var name = CleanName(req.Name);

            if (name == null)
            {
                return Error("Введите название");
            }

            row.Name = name;
            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // Удаление устройства из кабинета
        app.MapPost("/api/devices/{chipId}/remove", async Task<IResult> (string chipId, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            // Tracked, so the fields cleared by UnbindAsync are written by the final
            // SaveChangesAsync.
            var row = await Managed(db, user).FirstOrDefaultAsync(d => d.ChipId == chipId);

            if (row == null)
            {
                return Error("Устройство не найдено", 404);
            }

            log.LogInformation("{Ip}: {Email} удалил {Chip} из кабинета", clientIp(ctx), user.Email, chipId);
            // UnbindAsync clears the row and queues invite edits. In SelfHosted the code and
            // grants are deleted below instead; ExecuteDeleteAsync runs immediately, apart from
            // SaveChangesAsync.
            await UnbindAsync(db, row);

            if (Edition.SelfHosted)
            {
                // При SelfHosted вместе с устройством удаляются его код и доступы по ссылкам
                await db.DeviceCodes.Where(c => c.ChipId == chipId).ExecuteDeleteAsync();
                await db.UserDevices.Where(a => a.ChipId == chipId).ExecuteDeleteAsync();
            }

            await db.SaveChangesAsync();
            return Results.Ok();
        });

        // Запрос обновления прошивки устройства
        app.MapPost("/api/devices/{chipId}/ota", async Task<IResult> (string chipId, HttpContext ctx, AppDb db) =>
        {
            var user = await Accounts.CurrentUserAsync(ctx, db);

            if (user == null)
            {
                return NotLoggedIn();
            }

            // Only devices of this cabinet can be updated, not link-granted ones.
            if (!await Managed(db, user).AnyAsync(d => d.ChipId == chipId))
            {
                return Error("Устройство не найдено", 404);
            }

            // A false result covers both an offline device and one that has not yet reported its
            // version.
            return await hub.RequestOtaByChipAsync(chipId)
                ? Results.Ok()
                : Error("Устройство не в сети или ещё не сообщило версию прошивки", 409);
        });
    }

    /// <summary>
    /// Clears owner, name and claim time on a row the caller tracks; the caller must then call
    /// SaveChangesAsync. In Global it also deletes every grant for the chip right away and strips
    /// the chip from the former owner's invites, deleting invites left with no relays. For example,
    /// an invite with relays A,B keeps only B, and one with only A is removed.
    /// </summary>
    public static async Task UnbindAsync(AppDb db, Device row)
    {
        // Read before clearing, because the invite cleanup needs the former owner.
        var owner = row.OwnerUserId;
        row.OwnerUserId = null;
        row.Name = null;
        row.ClaimedAt = null;

        if (Edition.SelfHosted)
        {
            return;
        }

        await db.UserDevices.Where(a => a.ChipId == row.ChipId).ExecuteDeleteAsync();

        if (owner == null)
        {
            return;
        }

        // Contains matches substrings in the query, so an invite naming a longer chip id
        // containing this one can be loaded too. The exact split and filter below leaves such an
        // invite's list as it was.
        foreach (var inv in await db.Invites.Where(i => i.OwnerUserId == owner && i.Relays.Contains(row.ChipId)).ToListAsync())
        {
            var left = inv.Relays.Split(',', StringSplitOptions.RemoveEmptyEntries).Where(c => c != row.ChipId).ToList();

            if (left.Count == 0)
            {
                db.Invites.Remove(inv);
            }
            else
            {
                inv.Relays = string.Join(',', left);
            }
        }
    }

    /// <summary>
    /// Returns a relay's button codes and whether they still await application. A btn key in the
    /// pending config takes precedence and sets Pending. Otherwise the applied list is used, or an
    /// empty list when there is none. Live values are preferred over stored ones whenever the hub
    /// knows the device.
    /// </summary>
    static (List<string> Buttons, bool Pending) Links(Device relay, DeviceView live)
    {
        if (DeviceCfg.Parse(live != null ? live.PendingCfg : relay.PendingCfg).TryGetValue("btn", out var pending))
        {
            return (DeviceCfg.ParseButtons(pending), true);
        }

        return (DeviceCfg.Buttons(live != null ? live.Cfg : relay.Cfg) ?? new List<string>(), false);
    }

    /// <summary>
    /// Trims, maps null or blank to null, and truncates to MaxNameLength. For example, a
    /// 50-character name keeps its first 40 characters.
    /// </summary>
    static string CleanName(string name)
    {
        name = name?.Trim();

        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        return name.Length <= MaxNameLength ? name : name.Substring(0, MaxNameLength);
    }

    static string TypeName(bool isRelay) => isRelay ? "Реле" : "Кнопка";

    /// <summary>
    /// Returns 409 with the stored name in quotes; a null name leaves the quotes empty.
    /// </summary>
    static IResult NeverConnected(Device row) =>
        Error(TypeName(row.IsRelay) + " «" + row.Name + "» ещё ни разу не подключалось к серверу. Настройте на нём WiFi и повторите", 409);

    /// <summary>
    /// Any result other than Sent or Queued, Unknown included, reads as unchanged. Callers in this
    /// class handle Unknown before calling this.
    /// </summary>
    static string Status(CfgResult r) => r switch
    {
        CfgResult.Sent => "sent",
        CfgResult.Queued => "queued",
        _ => "unchanged"
    };

    static IResult NotLoggedIn() => Error("Не выполнен вход", 401);

    static IResult AdminOnly() => Error("Только для администратора", 403);

    /// <summary>
    /// Every error uses the same JSON shape with an error field, and status 400 unless another is
    /// given.
    /// </summary>
    static IResult Error(string text, int status = 400) => Results.Json(new { error = text }, statusCode: status);

    /// <summary>
    /// Internal, unlike the other result helpers, so other types in the assembly can return the
    /// same conflict message.
    /// </summary>
    internal static IResult AlreadyClaimed() =>
        Error("Устройство уже добавлено в другой кабинет. Чтобы добавить его к себе, сбросьте его к заводским настройкам - привязка к прежнему кабинету снимется", 409);
}
