/*
 * Keeps two maps under one lock: live connections keyed by device code, and remembered devices
 * keyed by chip id, which outlive disconnects and are saved through TakeDirty and restored through
 * Load. Each socket goes through RunAsync. The hello is checked against the registry, the
 * connection joins the live map, its text messages are handled one at a time by OnMessageAsync,
 * and LeaveAsync runs when the socket ends. Remember copies every change of live state into the
 * remembered record, and Changed tells the panel about it. Messages to devices are sent only after
 * the lock is released, using the state captured while it was held.
 */
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;

namespace RelayHub;

/// <summary>WebSocket-соединения реле и кнопок: пересылка нажатий и состояний, команды и настройки
/// из кабинета, память о подключавшихся устройствах</summary>
public sealed partial class Hub(ILogger logger, IDeviceRegistry registry)
{
    /// <summary>Что пришло от железа: кто (чип) и под каким кодом сейчас представляется.
    /// Карта по коду - то, через что идут команды и пересылка между кнопками и реле</summary>
    private readonly Dictionary<string, Conn> _conns = [];

    /// <summary>Последнее, что видел сервер: чип -> код, прошивка, последняя батарея. Переживает
    /// отключения: кабинет знает об устройстве и тогда, когда оно не на связи</summary>
    private readonly Dictionary<string, KnownDevice> _known = [];
    /// <summary>
    /// Guards both dictionaries and the mutable fields of Conn and KnownDevice; nothing awaits
    /// while holding it, which is why every send happens after the lock block.
    /// </summary>
    private readonly Lock _sync = new();

    /// <summary>
    /// Read from the assembly's informational version attribute, or "dev" when the attribute is
    /// absent.
    /// </summary>
    public static readonly string ServerVersion = typeof(Hub).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "dev";

    /// <summary>
    /// RunAsync drops a socket whose first message does not arrive within this time.
    /// </summary>
    private static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Меньше - это моргнувшее соединение, а не новое включение: вернувшееся за это время
    /// считаем непрерывной работой</summary>
    public static readonly TimeSpan ShortDrop = TimeSpan.FromMinutes(2);

    /// <summary>Всё больше этого - лишнее: защищает от забивания памяти</summary>
    private const int MaxMessageBytes = 300;
    /// <summary>
    /// Settings strings from a device are cut to this many characters before they are stored.
    /// </summary>
    private const int MaxCfgLength = 260;
    /// <summary>
    /// Load stops reading at this count, and Remember evicts the least recently seen chip to stay
    /// within it.
    /// </summary>
    private const int MaxKnownDevices = 1000;

    /// <summary>Людям нужно за сутки, остальному - чтобы список не рос до бесконечности</summary>
    private static readonly TimeSpan ReconnectWindow = TimeSpan.FromHours(24);
    /// <summary>
    /// Per-device cap on the reconnect queue: Joined drops the oldest mark past it, and DecodeMarks
    /// keeps only the newest this many.
    /// </summary>
    private const int MaxReconnectMarks = 2000;

    /// <summary>
    /// The only two values stored as a device's network; Network() maps anything else to wifi.
    /// </summary>
    public const string NetWifi = "wifi";
    public const string NetEthernet = "ethernet";

    /// <summary>Всё, кроме ethernet (в том числе неизвестное), считается wifi</summary>
    public static string Network(string? stored) => stored == NetEthernet ? NetEthernet : NetWifi;

    /// <summary>Канал прошивки: реле по Wi-Fi, реле по Ethernet или кнопка</summary>
    public static string FwChannel(bool isRelay, string network) =>
        isRelay ? network == NetEthernet ? "relay-eth" : "relay" : "button";

    /// <summary>Изменилось устройство (чип): кабинету показать без опроса</summary>
    public event Action<string>? Changed;

    /// <summary>
    /// Builds the panel list under the lock: one entry per live connection, plus one per remembered
    /// chip that has no live connection, so each chip appears once. Online entries prefer live
    /// values and fall back to the remembered Cfg and Network, while offline entries carry only
    /// remembered data.
    /// </summary>
    public IReadOnlyList<DeviceView> Devices()
    {
        lock (_sync)
        {
            // Кнопка в списке подписана кодом реле, в чьих настройках она указана
            var relayOf = new Dictionary<string, string>();
            // TryAdd keeps the first relay found, so a button listed by several relays is labelled
            // with whichever relay is enumerated first.
            foreach (var k in _known.Values.Where(k => k.IsRelay))
                foreach (var button in DeviceCfg.Buttons(k.Cfg) ?? [])
                    relayOf.TryAdd(button, k.Code);

            // Relays are labelled with their own code, and buttons with their relay's code, or
            // their own code when no relay lists them.
            string Label(bool isRelay, string code) =>
                Factory.Short(isRelay ? code : relayOf.GetValueOrDefault(code) ?? code);

            var result = new List<DeviceView>();
            var now = DateTime.UtcNow;
            // На связи
            foreach (var c in _conns.Values)
            {
                var k = _known.GetValueOrDefault(c.ChipId);
                // The time shown is OnlineSince, which Joined keeps across short drops, so it can
                // be earlier than this connection's ConnectedAt.
                result.Add(new DeviceView(c.Id, true, c.IsRelay, c.IsStandalone, c.ChipId, c.Code,
                    c.Version, Label(c.IsRelay, c.Code), c.Ip, k?.OnlineSince ?? c.ConnectedAt,
                    c.OtaStatus, c.Battery, c.LanIp, c.State, c.Mode, c.PulseSec,
                    c.Cfg ?? k?.Cfg, k?.PendingCfg, Network(c.Network ?? k?.Network),
                    k == null ? 0 : Reconnects(k, now)));
            }

            // Не на связи: то, что помнит сервер
            var online = new HashSet<string>(_conns.Values.Select(c => c.ChipId));
            // Offline entries show LastSeen in the same slot where online ones show when they came
            // up.
            foreach (var k in _known.Values.Where(k => !online.Contains(k.ChipId)))
                result.Add(new DeviceView(null, false, k.IsRelay, k.IsStandalone, k.ChipId, k.Code,
                    k.Version, Label(k.IsRelay, k.Code), k.Ip, k.LastSeen, k.OtaStatus, k.Battery,
                    k.LanIp, null, null, null, k.Cfg, k.PendingCfg, Network(k.Network),
                    Reconnects(k, now)));
            // Sorted by Group, then relays before buttons, then by chip id, so the order stays
            // stable between polls.
            return result
                .OrderBy(d => d.Group)
                .ThenBy(d => d.IsRelay ? 0 : 1)
                .ThenBy(d => d.ChipId)
                .ToList();
        }
    }

    /// <summary>То, что изменилось с прошлого опроса (и что нужно записать в файл): забирается
    /// под этой же блокировкой. Запись - не тогда, когда изменилось, а раз за опрос, в фоновом цикле</summary>
    public IReadOnlyList<DeviceState> TakeDirty()
    {
        // Dirty is cleared as each record is copied, so a change is returned once; a change made
        // after this call sets Dirty again and appears in the next one.
        lock (_sync)
        {
            var result = new List<DeviceState>();
            foreach (var k in _known.Values.Where(k => k.Dirty))
            {
                k.Dirty = false;
                // EncodeMarks also prunes reconnect marks older than the window before they are
                // written.
                result.Add(new DeviceState(k.ChipId, k.Code, k.IsRelay, k.IsStandalone, k.Version,
                    k.Ip, k.OtaStatus, k.Battery, k.LanIp, k.LastSeen, k.Cfg, k.PendingCfg,
                    k.Network, k.OnlineSince, k.OfflineAt, EncodeMarks(k)));
            }
            return result;
        }
    }

    /// <summary>Не записалось в базу: эти чипы снова ждут записи</summary>
    public void MarkDirty(IEnumerable<string> chipIds)
    {
        lock (_sync)
            foreach (var id in chipIds)
                if (_known.TryGetValue(id, out var k)) k.Dirty = true;
    }

    /// <summary>Состояние с прошлого запуска: кабинет не ждёт, пока все появятся на связи</summary>
    public void Load(IEnumerable<DeviceState> devices)
    {
        // Loaded records are not Dirty and keep FirstSinceStart set, so the first connection after
        // a restart is not counted as a reconnect. A repeated chip id replaces the earlier record
        // without raising the count.
        lock (_sync)
        {
            foreach (var d in devices)
            {
                if (_known.Count >= MaxKnownDevices) break;
                _known[d.ChipId] = new KnownDevice(d.ChipId, d.Code)
                {
                    IsRelay = d.IsRelay,
                    IsStandalone = d.IsStandalone,
                    Version = d.Version,
                    Ip = d.Ip,
                    OtaStatus = d.OtaStatus,
                    Battery = d.Battery,
                    LanIp = d.LanIp,
                    LastSeen = d.LastSeen,
                    Cfg = d.Cfg,
                    PendingCfg = d.PendingCfg,
                    Network = d.Network,
                    OnlineSince = d.OnlineSince,
                    OfflineAt = d.OfflineAt
                };
                // DecodeMarks already drops marks outside ReconnectWindow, so only recent ones
                // come back.
                foreach (var at in DecodeMarks(d.ReconnectMarks)) _known[d.ChipId].ReconnectMarks.Enqueue(at);
            }
        }
    }

    /// <summary>
    /// Marks every live device offline now and dirty, so the next TakeDirty saves it. After a
    /// restart, Joined keeps OnlineSince if the device returns within ShortDrop: stopped at
    /// 12:00:00 and back at 12:01:30 is a 90-second gap, so the uptime continues.
    /// </summary>
    public void ServerStopping()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            foreach (var c in _conns.Values)
                if (_known.TryGetValue(c.ChipId, out var k))
                {
                    k.OfflineAt = now;
                    k.LastSeen = now;
                    k.Dirty = true;
                }
        }
    }

    /// <summary>Удаление из реестра: сервер забывает устройство, а его соединение закрывается</summary>
    public void Forget(string chipId)
    {
        Conn? conn;
        lock (_sync)
        {
            // Once the record and the live entry are gone, LeaveAsync for that socket finds the
            // map changed and returns, and Remember ignores the socket, so the device is not
            // re-created as a remembered record.
            _known.Remove(chipId);
            conn = _conns.Values.FirstOrDefault(c => c.ChipId == chipId);
            if (conn != null) _conns.Remove(conn.Code);
        }
        // The close is started outside the lock and not awaited.
        if (conn != null) _ = CloseAsync(conn.Ws, WebSocketCloseStatus.PolicyViolation, "code replaced");
    }

    /// <summary>Команда OTA устройству на связи по id соединения</summary>
    public Task<bool> RequestOtaAsync(string connId) => RequestOtaAsync(c => c.Id == connId);

    /// <summary>
    /// Same as the connection-id overload, but it matches the first live connection with this chip
    /// id.
    /// </summary>
    public Task<bool> RequestOtaByChipAsync(string chipId) => RequestOtaAsync(c => c.ChipId == chipId);

    /// <summary>
    /// Passes the command string to the relay unchanged; buttons count as offline here, and
    /// standalone relays are refused.
    /// </summary>
    public async Task<CommandResult> CommandAsync(string chipId, string cmd)
    {
        Conn? conn;
        lock (_sync)
        {
            conn = FindConn(chipId);
            if (conn == null || !conn.IsRelay) return CommandResult.Offline;
            if (conn.IsStandalone) return CommandResult.Standalone;
        }
        logger.LogInformation("[{Code}] {Cmd} из кабинета -> реле {Chip}", Factory.Short(conn.Code), cmd, chipId);
        await conn.SendAsync(cmd);
        return CommandResult.Sent;
    }

    /// <summary>
    /// Merges the changes into the pending settings, not the current ones, so repeated calls add up
    /// until the device applies them. If the device's reported Cfg already satisfies the merged
    /// result, the pending settings are cleared and nothing is sent. Otherwise the settings are
    /// sent at once only to a connection that has already reported its Cfg; if not, they wait for
    /// the CFG handler.
    /// </summary>
    public async Task<CfgResult> SetCfgAsync(string chipId, IReadOnlyDictionary<string, string> changes)
    {
        Conn? conn;
        string? full;
        lock (_sync)
        {
            if (!_known.TryGetValue(chipId, out var k)) return CfgResult.Unknown;
            var pending = DeviceCfg.Parse(k.PendingCfg);
            foreach (var (key, value) in changes) pending[key] = value;
            full = DeviceCfg.Format(pending);
            // Устройство уже работает с этими настройками - отправлять нечего
            if (DeviceCfg.Satisfies(k.Cfg, full)) full = null;
            k.PendingCfg = full;
            k.Dirty = true;
            conn = full == null ? null : FindConn(chipId);
            // PendingSent stops the CFG handler from sending the same settings a second time on
            // this connection.
            if (conn is { Cfg: not null }) conn.PendingSent = true;
            else conn = null;
        }
        // Raised in every case, including Unchanged, because PendingCfg may just have been
        // cleared.
        Changed?.Invoke(chipId);
        if (full == null) return CfgResult.Unchanged;
        if (conn == null) return CfgResult.Queued;
        logger.LogInformation("{Role} {Chip}: настройки из кабинета {Cfg}", conn.Role, chipId, full);
        await conn.SendAsync("SETCFG:" + full);
        return CfgResult.Sent;
    }

    /// <summary>
    /// _conns is keyed by code, so a lookup by chip id scans every connection.
    /// </summary>
    private Conn? FindConn(string chipId) => _conns.Values.FirstOrDefault(c => c.ChipId == chipId);

    /// <summary>Коды кнопок реле: из его строки настроек, на связи или нет</summary>
    private List<string> ButtonsOf(Conn relay) =>
        DeviceCfg.Buttons(relay.Cfg ?? _known.GetValueOrDefault(relay.ChipId)?.Cfg) ?? [];

    /// <summary>
    /// Live relays whose settings list this button's code and whose standalone flag matches the
    /// button's.
    /// </summary>
    private List<Conn> RelaysOf(Conn button) => _conns.Values
        .Where(c => c.IsRelay && c.IsStandalone == button.IsStandalone && ButtonsOf(c).Contains(button.Code))
        .ToList();

    /// <summary>На связи кнопки этого реле</summary>
    private List<Conn> ButtonsOnline(Conn relay) =>
        ButtonsOf(relay).Select(code => _conns.GetValueOrDefault(code))
            .Where(c => c != null && !c.IsRelay && c.IsStandalone == relay.IsStandalone).Select(c => c!).ToList();

    private void Notify(Conn conn) => Changed?.Invoke(conn.ChipId);

    /// <summary>OTA по команде оператора: только тем, кто уже прислал свою версию</summary>
    private async Task<bool> RequestOtaAsync(Func<Conn, bool> match)
    {
        // A null Version means the device has not sent VER on this connection yet, so the command
        // is refused.
        Conn? conn;
        lock (_sync)
        {
            conn = _conns.Values.FirstOrDefault(match);
            if (conn == null || conn.Version == null)
                return false;
            // The status is set before the send, and a later OTASTATUS message from the device
            // overwrites it.
            conn.OtaStatus = "команда отправлена";
        }
        logger.LogInformation("[{Code}] команда OTA -> {Role} {Chip} ({Version})",
            Factory.Short(conn.Code), conn.Role, conn.ChipId, conn.Version);
        await conn.SendAsync("OTA");
        return true;
    }

    /// <summary>
    /// The first message must arrive within HelloTimeout and have four fields: HELLO, role, code
    /// and key. The registry must accept the code and key, and the role must match the registry's
    /// kind. After that, messages are read until ReceiveTextAsync returns null, and LeaveAsync runs
    /// however the loop ends.
    /// </summary>
    public async Task RunAsync(WebSocket ws, string ip, CancellationToken ct)
    {
        string? first;
        using (var helloCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            helloCts.CancelAfter(HelloTimeout);
            try { first = await ReceiveTextAsync(ws, helloCts.Token); }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException)
            {
                logger.LogWarning("{Ip}: отключился или не прислал HELLO за {Timeout}с", ip, HelloTimeout.TotalSeconds);
                return;
            }
        }
        // "HELLO:relay:A:k" splits into four words. A key that itself contains ':' gives five
        // words and is rejected as a bad hello.
        var words = first?.Split(':');

        // Приветствие из трёх полей - прошивка до v52: её только обновляют
        if (words is ["HELLO", "relay" or "button" or "relay-standalone" or "button-standalone", _]) { await LegacyAsync(ws, ip, words[1], ct); return; }
        if (words is not ["HELLO", "relay" or "button" or "relay-standalone" or "button-standalone", _, _])
        {
            logger.LogWarning("{Ip}: неверное приветствие", ip);
            await CloseAsync(ws, WebSocketCloseStatus.PolicyViolation, "bad hello");
            return;
        }
        string role = words[1];
        string code = words[2];
        string key = words[3];
        // The relay flag passed here comes from the claimed role; it is checked against the
        // registry's answer below.
        var device = await registry.AuthenticateAsync(code, key, role.StartsWith("relay"));
        if (device == null)
        {
            logger.LogWarning("{Ip}: код {Code} не из реестра или ключ не подходит",
                ip, Factory.IsCode(code) ? Factory.Short(code) : "?");
            await CloseAsync(ws, WebSocketCloseStatus.PolicyViolation, "bad key");
            return;
        }
        if (device.IsRelay != role.StartsWith("relay"))
        {
            logger.LogWarning("{Ip}: {Chip} представился как {Role}, а в реестре - {Kind}",
                ip, device.ChipId, role, device.Kind);
            await CloseAsync(ws, WebSocketCloseStatus.PolicyViolation, "bad role");
            return;
        }
        // The standalone flag comes only from the hello role, not from the registry.
        var conn = new Conn(ws, device, role.EndsWith("-standalone"), ip);
        await JoinAsync(conn);
        try
        {
            // Binary messages arrive as "", which matches no branch in OnMessageAsync and is
            // ignored.
            while (await ReceiveTextAsync(ws, ct) is { } msg)
                await OnMessageAsync(conn, msg);
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
        finally { await LeaveAsync(conn); }
    }

    /// <summary>Прошивка до v52: команда OTA и запись хода обновления в лог</summary>
    private async Task LegacyAsync(WebSocket ws, string ip, string role, CancellationToken ct)
    {
        // These connections never enter _conns, so they are absent from Devices and cannot receive
        // commands.
        logger.LogInformation("{Ip}: {Role} с прошивкой до v52 - команда OTA", ip, role);
        try
        {
            // A fixed 5-second timeout for this one send, independent of ct.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await ws.SendAsync(Encoding.UTF8.GetBytes("OTA"), WebSocketMessageType.Text, true, cts.Token);
            // Reads until the socket closes; only OTASTATUS messages are logged, and everything
            // else is dropped.
            while (await ReceiveTextAsync(ws, ct) is { } msg)
                if (msg.StartsWith("OTASTATUS:"))
                    logger.LogInformation("{Ip}: {Role} до v52 - {Status}", ip, role, Trim(msg["OTASTATUS:".Length..], 100));
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException) { }
    }

    /// <summary>
    /// A new connection takes the place of any earlier one with the same code. Remember runs before
    /// Joined because it creates the record for a chip seen for the first time, and Joined passes
    /// the replaced flag so a swap keeps the uptime.
    /// </summary>
    private async Task JoinAsync(Conn conn)
    {
        Conn? replaced;
        string? send = null;
        bool relayUp = false;
        lock (_sync)
        {
            _conns.TryGetValue(conn.Code, out replaced);
            _conns[conn.Code] = conn;
            Remember(conn);
            if (_known.TryGetValue(conn.ChipId, out var k)) Joined(k, replaced != null, conn.ConnectedAt);
            if (!conn.IsRelay)
            {
                var relays = RelaysOf(conn);
                relayUp = relays.Count > 0;
                // Among the button's relays that have reported a LAN address, the last one
                // enumerated wins.
                if (conn.IsStandalone) send = relays.LastOrDefault(r => r.LanIp != null)?.LanIp;
            }
        }
        logger.LogInformation("[{Code}] подключение: {Role} {Chip} с {Ip}{Relay}", Factory.Short(conn.Code),
            conn.Role, conn.ChipId, conn.Ip,
            conn.IsRelay || conn.IsStandalone ? "" : relayUp ? " (реле на связи)" : " (реле не на связи)");
        Notify(conn);
        if (replaced != null)
        {
            logger.LogInformation("[{Code}] старое соединение с {Ip} заменено новым", Factory.Short(conn.Code), replaced.Ip);
            // Not awaited. The old socket's loop ends, and its LeaveAsync finds the new connection
            // in the map and returns without marking the device offline.
            _ = CloseAsync(replaced.Ws, WebSocketCloseStatus.NormalClosure, "replaced");
        }
        // Sent only to standalone buttons that have a relay with a known LAN address.
        if (send != null) await conn.SendAsync("RELAYIP:" + send);
    }

    /// <summary>
    /// Does nothing unless this connection is still the current one for its code.
    /// </summary>
    private async Task LeaveAsync(Conn conn)
    {
        var offlineRelays = new List<Conn>();
        lock (_sync)
        {
            // Соединение уже заменено новым или забыто
            if (_conns.GetValueOrDefault(conn.Code) != conn) return;
            // Must come before the removal below, because Remember ignores a connection that is no
            // longer in the map; here it refreshes LastSeen.
            Remember(conn);
            // Joined compares OfflineAt with the next connect time to tell a short drop from a new
            // session.
            if (_known.TryGetValue(conn.ChipId, out var k)) k.OfflineAt = DateTime.UtcNow;
            _conns.Remove(conn.Code);
            // RelaysOf runs after this relay is removed, so only buttons left with no other live
            // relay are told RELAY_OFFLINE.
            if (conn is { IsRelay: true, IsStandalone: false })
                offlineRelays.AddRange(ButtonsOnline(conn).Where(b => RelaysOf(b).Count == 0));
        }
        logger.LogInformation("[{Code}] отключение: {Role} {Chip} с {Ip}", Factory.Short(conn.Code),
            conn.Role, conn.ChipId, conn.Ip);
        Notify(conn);
        // кнопкам, у которых не осталось реле на связи
        foreach (var b in offlineRelays) await b.SendAsync("RELAY_OFFLINE");
    }

    /// <summary>
    /// Dispatches on the message prefix. VER, OTASTATUS, CFG, RESET, BATT and LANIP are handled for
    /// any device, standalone devices get nothing more, relays also handle MODE and STATE, and
    /// buttons handle PRESS, RELEASE and PING. Anything else is ignored.
    /// </summary>
    private async Task OnMessageAsync(Conn conn, string msg)
    {
        var tag = Factory.Short(conn.Code);
        if (msg.StartsWith("VER:"))
        {
            // VER:<версия>[:…:eth] - реле по Ethernet
            var p = msg.Split(':', 4);
            lock (_sync)
            {
                // The prefix guarantees at least two parts, so p[1] exists; a bare "VER:" stores
                // an empty version.
                conn.Version = Trim(p[1], 20);
                // Split stops at four parts, so "VER:60:x:eth" gives ethernet, while "VER:60" or
                // "VER:60:x:eth:y" (p[3] is "eth:y") gives wifi.
                if (conn.IsRelay) conn.Network = p.Length > 3 && p[3] == "eth" ? NetEthernet : NetWifi;
                Remember(conn);
            }
            logger.LogInformation("[{Code}] {Role} {Chip}: прошивка {Version}{Network}", tag, conn.Role,
                conn.ChipId, conn.Version, conn.IsRelay ? ", " + conn.Network : "");
            Notify(conn);
        }
        else if (msg.StartsWith("OTASTATUS:"))
        {
            var text = Trim(msg["OTASTATUS:".Length..], 100);
            lock (_sync)
            {
                conn.OtaStatus = text;
                Remember(conn);
            }
            logger.LogInformation("[{Code}] {Role} {Chip}: OTA - {Status}", tag, conn.Role, conn.ChipId, text);
            Notify(conn);
        }
        else if (msg.StartsWith("CFG:"))
        {
            // Stored as reported; Satisfies below decides whether the pending settings have taken
            // effect.
            var cfg = Trim(msg["CFG:".Length..], MaxCfgLength);
            string? send = null;
            var linked = new List<Conn>();
            lock (_sync)
            {
                conn.Cfg = cfg;
                Remember(conn);
                if (_known.TryGetValue(conn.ChipId, out var k) && k.PendingCfg is { } pending)
                {
                    // Отложенные настройки уже применены - или отправляются один раз за соединение
                    if (DeviceCfg.Satisfies(cfg, pending)) k.PendingCfg = null;
                    else if (!conn.PendingSent)
                    {
                        conn.PendingSent = true;
                        send = pending;
                    }
                }
                // A standalone relay's button list may have just changed, so its known LAN address
                // is sent again to the buttons it now lists.
                if (conn is { IsRelay: true, IsStandalone: true, LanIp: not null })
                    linked = ButtonsOnline(conn);
            }
            Notify(conn);
            foreach (var b in linked) await b.SendAsync("RELAYIP:" + conn.LanIp);
            if (send != null)
            {
                logger.LogInformation("[{Code}] {Role} {Chip}: отложенные настройки {Cfg}",
                    tag, conn.Role, conn.ChipId, send);
                // Sent once per connection; if the next CFG report still falls short, PendingSent
                // keeps it from being sent again.
                await conn.SendAsync("SETCFG:" + send);
            }
        }
        else if (msg == "RESET")
        {
            // The registry is reset first, then pending settings are dropped and PendingSent is
            // cleared so settings can be sent again on this connection. RESETOK is sent last.
            await registry.ResetAsync(conn.ChipId);
            lock (_sync)
            {
                if (_known.TryGetValue(conn.ChipId, out var k)) k.PendingCfg = null;
                conn.PendingSent = false;
            }
            logger.LogInformation("[{Code}] {Role} {Chip}: сброс к заводским", tag, conn.Role, conn.ChipId);
            Notify(conn);
            await conn.SendAsync("RESETOK");
        }
        else if (msg.StartsWith("BATT:"))
        {
            // A message that fails to parse is dropped without changing state.
            var batt = ParseBattery(msg);
            if (batt == null) return;
            lock (_sync)
            {
                conn.Battery = batt;
                Remember(conn);
            }
            Notify(conn);
        }
        else if (msg.StartsWith("LANIP:"))
        {
            // Only IPv4 addresses are accepted; ToString gives the address its canonical form
            // before it is compared and stored.
            if (!IPAddress.TryParse(msg["LANIP:".Length..], out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return;
            var value = ip.ToString();
            var notify = new List<Conn>();
            lock (_sync)
            {
                // An unchanged address returns early, with no log and no forwarding.
                if (conn.LanIp == value) return;
                conn.LanIp = value;
                Remember(conn);
                if (conn is { IsStandalone: true, IsRelay: true }) notify = ButtonsOnline(conn);
            }
            logger.LogInformation("[{Code}] {Role} {Chip}: локальный адрес {Lan}", tag, conn.Role, conn.ChipId, value);
            foreach (var b in notify) await b.SendAsync("RELAYIP:" + value);
        }
        else if (conn.IsStandalone) { }
        else if (conn.IsRelay)
        {
            // Accepts "MODE:trigger", or "MODE:impulse:N" with N from 1 to 3600. "MODE:impulse:5"
            // sets PulseSec to 5; "MODE:impulse:0" or any other shape is ignored without Notify.
            if (msg.StartsWith("MODE:"))
            {
                var parts = msg.Split(':');
                if (parts is [_, "trigger"])
                    lock (_sync) { conn.Mode = "trigger"; conn.PulseSec = null; }
                else if (parts is [_, "impulse", var s] && int.TryParse(s, out var sec) && sec is > 0 and <= 3600)
                    lock (_sync) { conn.Mode = "impulse"; conn.PulseSec = sec; }
                else return;
                Notify(conn);
                return;
            }
            // Only the exact strings "STATE:0" and "STATE:1" are accepted.
            if (msg is not "STATE:0" and not "STATE:1") return;
            List<Conn> buttons;
            lock (_sync)
            {
                conn.State = msg == "STATE:1";
                buttons = ButtonsOnline(conn);
            }
            // The state message goes to the relay's live buttons unchanged.
            foreach (var b in buttons) await b.SendAsync(msg);
            Notify(conn);
        }
        else // кнопка
        {
            // PING takes the same path as presses: it goes to every matching relay, and with none
            // online the button gets RELAY_OFFLINE. It is only left out of the log.
            if (msg is not ("PRESS" or "RELEASE" or "PING")) return;
            List<Conn> relays;
            lock (_sync) relays = RelaysOf(conn);
            if (msg != "PING")
                logger.LogInformation("[{Code}] {Cmd} от кнопки {Chip}{Relays}", tag, msg, conn.ChipId,
                    relays.Count == 0 ? " - реле не на связи" : relays.Count > 1 ? $" -> {relays.Count} реле" : "");
            if (relays.Count == 0) await conn.SendAsync("RELAY_OFFLINE");
            foreach (var r in relays) await r.SendAsync(msg);
        }
    }

    /// <summary>Первое подключение с запуска сервера переподключением не считается; замена соединения
    /// или возврат не позже ShortDrop после обрыва - непрерывная работа</summary>
    private static void Joined(KnownDevice k, bool replaced, DateTime now)
    {
        // A chip's first connection since start only clears the flag; every later one,
        // replacements included, adds a mark.
        if (!k.FirstSinceStart)
        {
            k.ReconnectMarks.Enqueue(now);
            if (k.ReconnectMarks.Count > MaxReconnectMarks) k.ReconnectMarks.Dequeue();
        }
        k.FirstSinceStart = false;
        // Uptime continues when the connection replaced a live one, or when the gap since
        // OfflineAt is at most ShortDrop: offline at 10:00:00 and back at 10:01:30 keeps
        // OnlineSince, back at 10:03:00 restarts it.
        bool stillRunning = k.OnlineSince != null && (replaced ||
            (k.OfflineAt is { } offline && now - offline <= ShortDrop));
        if (!stillRunning) k.OnlineSince = now;
        k.OfflineAt = null;
    }

    /// <summary>Число переподключений за ReconnectWindow; более старые отметки выбрасываются</summary>
    private static int Reconnects(KnownDevice k, DateTime now)
    {
        while (k.ReconnectMarks.TryPeek(out var at) && now - at > ReconnectWindow) k.ReconnectMarks.Dequeue();
        // Pruning from the front works because marks are added in time order. It changes the
        // queue, so callers must hold the lock, as Devices and TakeDirty do.
        return k.ReconnectMarks.Count;
    }

    /// <summary>Отметки переподключений для файла: секунды Unix через запятую</summary>
    private static string? EncodeMarks(KnownDevice k)
    {
        // Prunes first, so marks older than the window are never written.
        Reconnects(k, DateTime.UtcNow);
        return k.ReconnectMarks.Count == 0 ? null
            : string.Join(',', k.ReconnectMarks.Select(t => new DateTimeOffset(t).ToUnixTimeSeconds()));
    }

    private static IEnumerable<DateTime> DecodeMarks(string? s)
    {
        // A null or empty string yields no marks.
        if (string.IsNullOrEmpty(s)) yield break;
        var from = DateTime.UtcNow - ReconnectWindow;
        // TakeLast keeps the newest MaxReconnectMarks entries; parts that do not parse are
        // skipped, and marks older than the window are dropped.
        foreach (var part in s.Split(',').TakeLast(MaxReconnectMarks))
            if (long.TryParse(part, out var sec))
            {
                var at = DateTimeOffset.FromUnixTimeSeconds(sec).UtcDateTime;
                if (at > from) yield return at;
            }
    }

    /// <summary>
    /// Returns at once if this connection is no longer current for its code, so a replaced or
    /// forgotten socket can neither overwrite nor re-create the record.
    /// </summary>
    private void Remember(Conn conn)
    {
        if (_conns.GetValueOrDefault(conn.Code) != conn) return;
        if (!_known.TryGetValue(conn.ChipId, out var k))
        {
            // Место под новый чип - за счёт давнее всех виденного
            if (_known.Count >= MaxKnownDevices)
                _known.Remove(_known.Values.MinBy(x => x.LastSeen)!.ChipId);
            k = new KnownDevice(conn.ChipId, conn.Code);
            _known[conn.ChipId] = k;
        }
        // Overwritten each time because the same chip can come back under another code.
        k.Code = conn.Code;
        k.IsRelay = conn.IsRelay;
        k.IsStandalone = conn.IsStandalone;
        // Version, Battery, Cfg and Network keep their last known value when the live one is null,
        // while Ip, OtaStatus and LanIp always take the live value, null included.
        k.Version = conn.Version ?? k.Version;
        k.Ip = conn.Ip;
        k.OtaStatus = conn.OtaStatus;
        k.Battery = conn.Battery ?? k.Battery;
        k.LanIp = conn.LanIp;
        k.Cfg = conn.Cfg ?? k.Cfg;
        k.Network = conn.Network ?? k.Network;
        k.LastSeen = DateTime.UtcNow;
        k.Dirty = true;
    }

    /// <summary>
    /// Expects "BATT:&lt;volts&gt;:&lt;status&gt;" with exactly three parts, one of four status
    /// words, and an invariant-culture number from 0 to 10; "BATT:3.7:ok" gives 3.7 volts with
    /// status ok.
    /// </summary>
    private static Battery? ParseBattery(string msg)
    {
        var parts = msg.Split(':');
        if (parts is not [_, { } n, { } s] || s is not ("charging" or "low" or "ok" or "nosensor")) return null;
        if (!double.TryParse(n, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var volts)
            || volts is < 0 or > 10)
            return null;
        return new Battery(volts, s, DateTime.UtcNow);
    }

    /// <summary>
    /// Cuts to the first max characters; shorter strings are returned unchanged.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>Одно WebSocket-сообщение целиком; больше MaxMessageBytes - соединение закрывается.
    /// null - соединение закрыто, "" - не текстовое сообщение</summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket ws, CancellationToken ct)
    {
        // The buffer is fixed at MaxMessageBytes. A 300-byte message fits; a 301-byte message
        // fills the buffer without EndOfMessage, so the next pass closes the socket and returns
        // null.
        var buffer = new byte[MaxMessageBytes];
        var count = 0;
        ValueWebSocketReceiveResult result;
        do
        {
            if (count == buffer.Length) { await CloseAsync(ws, WebSocketCloseStatus.MessageTooBig, "too big"); return null; }
            result = await ws.ReceiveAsync(buffer.AsMemory(count), ct);
            // Answers a close frame by closing the output side, and returns null to end the
            // caller's read loop.
            if (result.MessageType == WebSocketMessageType.Close) { await CloseAsync(ws, WebSocketCloseStatus.NormalClosure, ""); return null; }
            count += result.Count;
        } while (!result.EndOfMessage);
        return result.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(buffer, 0, count) : "";
    }

    /// <summary>
    /// Closes only from Open or CloseReceived, waits at most 3 seconds and swallows failures, so
    /// callers may start it without awaiting.
    /// </summary>
    private static async Task CloseAsync(WebSocket ws, WebSocketCloseStatus status, string reason)
    {
        try
        {
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await ws.CloseOutputAsync(status, reason, cts.Token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
    }
}
