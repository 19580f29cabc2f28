/*
 * Builds the whole admin status page as one HTML string, appending every part into a single
 * StringBuilder in page order: a fixed head with inline CSS, an optional message, server health
 * cards, one card per published firmware, then the device table. In the table each pair gets its
 * own tbody, holding a summary row from PairRow and the device rows from DeviceRow, followed by an
 * inline script. The helpers write straight into the shared builder, so the order of calls is the
 * order of the markup. Dynamic text goes through the shared Html encoder, and relative times come
 * from Ago and Duration against the current UTC clock. The only action is a form that posts the
 * connection id and csrf value to /stats/ota.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace RelayHub;

/// <summary>
/// Страница /stats: все подключённые устройства, версии их прошивок и что в них меняли - из заметок,
/// которые пишутся при публикации. Страница только смотрит, кроме одного: в строке устройства есть
/// "Обновить" - по воздуху (OTA). Кнопка доступна, только пока устройство на связи.
/// </summary>
public static class StatsPage
{
    /// <summary>
    /// Basic Latin and Cyrillic are allowed, so Russian text is written as-is instead of as numeric
    /// character references; characters such as &lt; and &amp; and anything outside these ranges
    /// are still escaped.
    /// </summary>
    private static readonly HtmlEncoder Html = HtmlEncoder.Create(UnicodeRanges.BasicLatin,
        UnicodeRanges.Cyrillic);

    /// <summary>
    /// owners maps a ChipId to an owner name. When health is null the whole server-state block is
    /// skipped, and when relayEthFw is null an empty placeholder is used.
    /// </summary>
    public static string Render(IReadOnlyList<DeviceView> devices, PublishedFw relayFw,
        PublishedFw buttonFw, string csrf, string? msg, IReadOnlyDictionary<string, string>? owners = null,
        PublishedFw? relayEthFw = null, IReadOnlyList<Health.Check>? health = null)
    {
        // какая именно прошивка сейчас выложена для устройства - разные у WiFi-реле и Ethernet-реле
        PublishedFw FwOf(DeviceView d) =>
            d.IsRelay ? (d.IsEthernet ? relayEthFw! : relayFw) : buttonFw;

        // The local FwOf captures relayEthFw and is first called after these two lines, so the
        // fallback below is what makes its null-forgiving access hold when the caller passes no
        // Ethernet firmware.
        owners ??= new Dictionary<string, string>();
        // The placeholder has a null Version, so its card reads "not published". DeviceRow adds no
        // "available" line for it, and PairRow raises no update flag for Ethernet relays.
        relayEthFw ??= new PublishedFw("relay-eth", null, null, null, null, Array.Empty<FwNote>());

        var sb = new StringBuilder();
        sb.Append("""
            <!DOCTYPE html><html lang="ru"><head><meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <title>WiFi-реле: устройства</title>
            <style>
            :root { --bg:#f6f7f9; --card:#fff; --text:#1d2330; --muted:#6b7280; --line:#e3e6eb;
                    --ok:#1f8a4c; --warn:#b26a00; --off:#9aa1ab; --btn:#2563eb; --btntext:#fff; --note:#f1f4f9; }
            @media (prefers-color-scheme: dark) {
              :root { --bg:#14171c; --card:#1d2128; --text:#e6e8eb; --muted:#9aa1ab; --line:#2c323b;
                      --ok:#4cc38a; --warn:#f0a73a; --off:#6b7280; --btn:#3b82f6; --btntext:#fff; --note:#252a33; } }
            body { margin:0; background:var(--bg); color:var(--text);
                   font:15px/1.45 system-ui, -apple-system, "Segoe UI", Roboto, sans-serif; }
            main { max-width:1100px; margin:0 auto; padding:20px 16px 40px; }
            h1 { font-size:22px; margin:0 0 4px; }
            h2 { font-size:16px; margin:28px 0 10px; }
            .sub { color:var(--muted); margin:0 0 16px; }
            .msg { background:var(--card); border:1px solid var(--line); border-left:4px solid var(--btn);
                   padding:10px 14px; border-radius:6px; margin-bottom:16px; }
            .fw { display:grid; grid-template-columns:repeat(auto-fit, minmax(260px, 1fr)); gap:12px; }
            .card { background:var(--card); border:1px solid var(--line); border-radius:8px; padding:12px 14px; }
            .wrap { overflow-x:auto; background:var(--card); border:1px solid var(--line); border-radius:8px; }
            table { border-collapse:collapse; width:100%; min-width:860px; }
            th, td { text-align:left; padding:9px 12px; border-bottom:1px solid var(--line); vertical-align:top; }
            th { font-size:13px; color:var(--muted); font-weight:600; }
            tr:last-child td { border-bottom:none; }
            .mono { font-family:ui-monospace, Consolas, monospace; font-size:13px; }
            .muted { color:var(--muted); }
            .ok { color:var(--ok); } .warn { color:var(--warn); } .off { color:var(--off); }
            button { background:var(--btn); color:var(--btntext); border:0; border-radius:6px;
                     padding:6px 12px; font:inherit; cursor:pointer; }
            button:disabled { background:var(--line); color:var(--muted); cursor:default; }
            details { display:inline-block; vertical-align:top; }
            details.blk { display:block; margin-top:4px; font-size:18px; }
            details.blk .hist { font-size:15px; }
            details > summary { cursor:pointer; list-style:none; text-decoration:underline dotted; text-underline-offset:3px; }
            details > summary::-webkit-details-marker { display:none; }
            .note { display:block; margin-top:6px; padding:8px 10px; background:var(--note); border-radius:6px;
                    white-space:pre-wrap; max-width:340px; font-family:system-ui, sans-serif; font-size:14px; color:var(--text); }
            .hist { margin:6px 0 0; padding:0; list-style:none; }
            .hist li { padding:6px 0; border-top:1px solid var(--line); }
            .hist li:first-child { border-top:none; }
            tr.pair { cursor:pointer; }
            tr.pair:hover td { background:var(--note); }
            tr.pair td:first-child, tr.pair td:nth-child(4) { white-space:nowrap; }
            tr.pair .arr { display:inline-block; width:1.1em; font-size:14px; color:var(--muted); transition:transform .15s; }
            tbody.open tr.pair .arr { transform:rotate(90deg); }
            tbody:not(.open) tr.dev { display:none; }
            tr.dev td { background:var(--bg); }
            tbody + tbody tr.pair td { border-top:1px solid var(--line); }
            </style></head><body><main>
            <h1>WiFi-реле: устройства</h1>
            """);
        // The 15 seconds in this caption must match the setInterval period in the script at the
        // end of the page.
        sb.Append($"""<p class="sub">Сервер {Hub.ServerVersion} · обновляется каждые 15 с (пока заметки раскрыты — на паузе)</p>""");

        // msg is optional one-off feedback and is always encoded before it is shown.
        if (msg is not null)
            sb.Append($"<div class=\"msg\">{Html.Encode(msg)}</div>");

        if (health is not null)
            HealthCards(sb, health, devices);

        // All three firmware cards always appear in this fixed order, including the Ethernet card
        // when it is only the placeholder.
        sb.Append("<h2>Выложенные прошивки</h2><div class=\"fw\">");
        FwCard(sb, "Реле", relayFw);
        FwCard(sb, "Ethernet-реле", relayEthFw);
        FwCard(sb, "Кнопка", buttonFw);
        sb.Append("</div>");

        sb.Append("<h2>Устройства</h2>");
        // With no devices there is no table at all, only the explanatory line.
        if (devices.Count == 0)
        {
            sb.Append("<p class=\"muted\">Нет подключённых устройств. Устройства в режиме Standalone видны начиная с прошивки v17.</p>");
        }
        else
        {
            sb.Append("""
                <div class="wrap"><table><thead><tr>
                <th>Пара</th><th>Устройство</th><th>Прошивка</th><th>Состояние</th><th>Аккумулятор</th><th>IP</th>
                <th>Обновление</th><th></th></tr></thead>
                """);
            // Устройства собираются по паре (Group): в паре может быть несколько устройств,
            // которые на связи независимо - например, реле плюс кнопка.
            foreach (var pair in devices.GroupBy(d => d.Group))
            {
                // каждая пара - свой tbody: строки устройств сворачиваются и раскрываются
                // по клику на строку пары (JS внизу)
                sb.Append($"<tbody data-pair=\"{Html.Encode(pair.Key)}\">");
                // The group is materialised once so PairRow can count it several times; GroupBy
                // keeps pairs in order of first appearance, and devices keep their input order.
                PairRow(sb, pair.Key, pair.ToList(), FwOf);
                foreach (var d in pair)
                    DeviceRow(sb, d, FwOf(d), csrf, owners);
                sb.Append("</tbody>");
            }
            sb.Append("</table></div>");
        }
        // The script stores open pairs under their data-pair value, so a pair stays expanded
        // across the periodic reload. The reload is skipped while any details element is open, and
        // VersionWithNotes and FwCard render notes as details elements.
        sb.Append("""
            <p class="sub" style="margin-top:14px">Нажмите на строку пары, чтобы увидеть её устройства,
            на версию — что в ней изменилось.
            Кнопка на батарее почти всё время спит — «Обновить» доступно, пока она на связи (минуты после
            нажатия или всё время на зарядке). Без зарядки кнопка откажется обновляться при низком заряде.
            Реле не обновляется во время импульса.</p>
            </main>
            <script>
            // Раскрытые пары - в localStorage, чтобы автообновление их не сворачивало
            (function () {
              var key = 'relay-stats-open';
              var open = [];
              try { open = JSON.parse(localStorage.getItem(key) || '[]'); } catch (e) {}
              document.querySelectorAll('tbody[data-pair]').forEach(function (tb) {
                var id = tb.getAttribute('data-pair');
                if (open.indexOf(id) >= 0) tb.classList.add('open');
                tb.querySelector('tr.pair').addEventListener('click', function () {
                  tb.classList.toggle('open');
                  open = open.filter(function (x) { return x !== id; });
                  if (tb.classList.contains('open')) open.push(id);
                  try { localStorage.setItem(key, JSON.stringify(open)); } catch (e) {}
                });
              });
            })();
            // Автообновление каждые 15 с, но не пока открыты заметки - иначе они бы захлопывались
            setInterval(function () {
              if (!document.querySelector('details[open]')) location.reload();
            }, 15000);
            </script>
            </body></html>
            """);

        return sb.ToString();
    }

    /// <summary>
    /// Версия прошивки и, если для неё есть заметки, раскрывающийся блок: нажал - увидел, что в ней менялось.
    /// </summary>
    private static void VersionWithNotes(StringBuilder sb, string label, string? notes,
        string cssClass = "mono")
    {
        // Null, empty or whitespace-only notes count as none, so the version is plain text with
        // nothing to expand.
        if (string.IsNullOrWhiteSpace(notes))
        {
            sb.Append($"<span class=\"{cssClass}\">{Html.Encode(label)}</span>");
            return;
        }

        // cssClass is inserted without encoding; callers pass only the fixed names "mono" and
        // "warn".
        sb.Append($"<details><summary class=\"{cssClass}\">{Html.Encode(label)}</summary>");
        sb.Append($"<span class=\"note\">{Html.Encode(notes!)}</span></details>");
    }

    /// Карточки состояния сервера: что сломалось и как давно.
    private static void HealthCards(StringBuilder sb, IReadOnlyList<Health.Check> checks,
        IReadOnlyList<DeviceView> devices)
    {
        // The heading colour and wording come only from Health.AllOk; each card below still shows
        // its own state.
        bool allOk = Health.AllOk(checks);

        sb.Append($"<h2>Состояние сервера: <span class=\"{(allOk ? "ok" : "warn")}\">"
            + $"{(allOk ? "в порядке" : "есть проблемы")}</span></h2>");
        sb.Append("<div class=\"fw\">");

        // Only online devices are counted. Standalone devices get their own count whatever their
        // type, so the three numbers add up to the online total. Example: an online relay, an
        // online Standalone button and an offline button give relays 1, buttons 0, Standalone 1.
        sb.Append("<div class=\"card\"><div class=\"muted\">Сервер</div>")
          .Append($"<div>{Html.Encode(Hub.ServerVersion)}, работает с {Health.StartedAt.ToLocalTime():dd.MM.yyyy HH:mm} ({Html.Encode(Health.Ago(Health.StartedAt))})</div>")
          .Append($"<div class=\"muted\">На связи: реле {devices.Where(d => d.Online).Count(d => d.IsRelay && !d.Standalone)}, "
                + $"кнопок {devices.Where(d => d.Online).Count(d => !d.IsRelay && !d.Standalone)}, "
                + $"Standalone {devices.Where(d => d.Online).Count(d => d.Standalone)}</div></div>");

        foreach (var h in checks)
        {
            // A failed check wins over a warning. Both are coloured warn, but the labels differ:
            // "сломано" when not Ok, and "внимание" only when Ok with Warn set.
            string cls = !h.Ok ? "warn" : h.Warn ? "warn" : "ok";
            string label = !h.Ok ? "сломано" : h.Warn ? "внимание" : "работает";
            sb.Append($"<div class=\"card\"><div class=\"muted\">{Html.Encode(h.Name)} · <span class=\"{cls}\">{label}</span></div>")
              .Append($"<div>{Html.Encode(h.Text)}</div></div>");
        }
        sb.Append("</div>");
    }

    private static void FwCard(StringBuilder sb, string title, PublishedFw fw)
    {
        // title is written unencoded; the only callers pass fixed literals.
        sb.Append($"<div class=\"card\"><div class=\"muted\">{title}");
        // A null Version means nothing is published, so the card ends here with no size or
        // history.
        if (fw.Version is null)
        {
            sb.Append(": не выложена</div></div>");
            return;
        }
        // A version without a size means the binary is missing. Otherwise the size is shown in
        // whole KB by integer division, e.g. 1,500,000 bytes gives 1464 KB. Updated is assumed to
        // be set whenever Size is.
        sb.Append(fw.Size is null ? " · <span class=\"warn\">нет firmware.bin</span>"
                                  : $" · {fw.Size / 1024} КБ · выложена {Ago(fw.Updated!.Value)}");
        sb.Append("</div>");

        sb.Append($"<details class=\"blk\"><summary><b>{Html.Encode(fw.Version)}</b></summary><ul class=\"hist\">");
        // At most the first 15 history entries are shown, in History's own order; the entry equal
        // to the current version is bolded.
        foreach (var n in fw.History.Take(15))
        {
            sb.Append("<li>");
            sb.Append(n.Version == fw.Version ? $"<b>{Html.Encode(n.Version)}</b>" : Html.Encode(n.Version));
            // The date is optional and is converted from UTC to server local time.
            if (n.Date is DateTime d) sb.Append($" <span class=\"muted\">· {d.ToLocalTime():dd.MM.yyyy HH:mm}</span>");
            // Entries without notes still get a note box with a placeholder, so every list item
            // has the same shape.
            sb.Append($"<span class=\"note\">{Html.Encode(string.IsNullOrWhiteSpace(n.Notes) ? "без заметок" : n.Notes)}</span></li>");
        }
        sb.Append("</ul></details>");

        sb.Append("<div class=\"muted\" style=\"font-size:13px\">нажмите на версию — история изменений</div>");
        sb.Append("</div>");
    }

    private static void DeviceRow(StringBuilder sb, DeviceView d, PublishedFw fw, string csrf,
        IReadOnlyDictionary<string, string> owners)
    {
        // Строка устройства вложена под строкой своей пары; первая ячейка пустая,
        // в ячейке устройства - тип, сеть, ChipId и владелец отдельными строками.
        sb.Append("<tr class=\"dev\"><td></td>");
        // The Standalone mark is shown per device; PairRow summarises it for the whole pair.
        sb.Append($"<td>{(d.IsRelay ? "Реле" : "Кнопка")}" + (d.Standalone ? " <span class=\"muted\">· Standalone</span>" : ""));
        // На одном роутере может быть несколько реле - без подписи WiFi-строку не отличить
        // от Ethernet. Кнопка не несёт этой разницы, у неё подпись отсутствует.
        if (d.IsRelay)
            sb.Append($"<div class=\"muted\">{NetName(d)}</div>");
        // A missing ChipId shows a dash and skips the owner lookup entirely.
        sb.Append($"<div class=\"mono muted\">{Html.Encode(d.ChipId ?? "—")}</div>");
        if (d.ChipId is not null && owners.TryGetValue(d.ChipId, out var owner))
            sb.Append($"<div class=\"muted\" title=\"владелец в личном кабинете\">{Html.Encode(owner)}</div>");
        sb.Append("</td>");

        // Заметки берутся из выложенной прошивки по номеру версии - другой
        // информации о составе версий на сервере нет.
        sb.Append("<td>");
        // A null Version means firmware that reports no version. It is shown as "v8 or older", and
        // the same null also disables the update button further down.
        if (d.Version is null)
        {
            sb.Append("<span class=\"muted\">v8 или старше</span>");
        }
        else
        {
            VersionWithNotes(sb, d.Version, fw.NotesFor(d.Version));
            // Any difference from the published version adds the "available" line, not only a
            // lower one, because the strings are compared for equality. Example: device v17 with
            // v18 published shows "есть v18" in warn colour with v18's notes.
            if (fw.Version is not null && fw.Version != d.Version)
            {
                sb.Append("<div>");
                VersionWithNotes(sb, "есть " + fw.Version, fw.NotesFor(fw.Version), "warn");
                sb.Append("</div>");
            }
        }
        sb.Append("</td>");

        // Since is read both ways: for an online device it is how long it has been connected, for
        // an offline one it is when it was last seen.
        sb.Append(d.Online
            ? $"<td class=\"ok\">на связи<div class=\"muted\">{Duration(DateTime.UtcNow - d.Since)}</div>"
            : $"<td class=\"off\">не в сети<div class=\"muted\">был {Ago(d.Since)}</div>");
        // The reconnect line appears only when the count is above zero. The tooltip's minute
        // figure is Hub.ShortDrop truncated to whole minutes.
        if (d.Reconnects > 0)
            sb.Append($"<div class=\"muted\" title=\"сколько раз подключалось заново за последние 24 часа; "
                    + $"обрыв до {(int)Hub.ShortDrop.TotalMinutes} мин не сбрасывает время на связи\">"
                    + $"переподключений за сутки: {d.Reconnects}</div>");
        sb.Append("</td>");

        BatteryCell(sb, d);

        // The public address is always shown; the LAN address only when the device reported one.
        sb.Append($"<td class=\"mono\">{Html.Encode(d.Ip)}");
        if (d.LanIp is not null)
            sb.Append($"<div class=\"muted\" title=\"адрес в локальной сети\">LAN {Html.Encode(d.LanIp)}</div>");
        sb.Append("</td>");
        // The last OTA status is shown as reported, or a dash when there is none.
        sb.Append($"<td>{Html.Encode(d.OtaStatus ?? "—")}</td>");

        sb.Append("<td>");
        // Being offline is checked first, so an offline old device shows "не в сети" rather than
        // the firmware reason.
        string? block = !d.Online ? "не в сети"
            : d.Version is null ? "прошивка без обновлений по воздуху" : null;
        // The form needs both no block reason and a ConnId. An online, versioned device without a
        // ConnId gets a disabled button with an empty tooltip.
        if (block is null && d.ConnId is not null)
        {
            sb.Append($"""
                <form method="post" action="/stats/ota">
                <input type="hidden" name="id" value="{Html.Encode(d.ConnId)}">
                <input type="hidden" name="csrf" value="{csrf}">
                <button type="submit">Обновить</button></form>
                """);
        }
        else
        {
            sb.Append($"<button disabled title=\"{Html.Encode(block ?? "")}\">Обновить</button>");
        }
        sb.Append("</td></tr>");
    }

    /// <summary>
    /// Only relays call this; button rows have no network label.
    /// </summary>
    private static string NetName(DeviceView d) => d.IsEthernet ? "Ethernet" : "WiFi";

    /// <summary>
    /// Строка пары: какие устройства в ней есть, их версии, сколько на связи и заряд кнопок.
    /// </summary>
    private static void PairRow(StringBuilder sb, string group, List<DeviceView> devs,
        Func<DeviceView, PublishedFw> fwOf)
    {
        // group is the pair's key, already used as the tbody's data-pair. The arrow rotates
        // through CSS when the tbody has the open class.
        sb.Append($"<tr class=\"pair\"><td class=\"mono\"><span class=\"arr\">▸</span>{Html.Encode(group)}</td>");

        // Everything that is not a relay is counted as a button.
        int relays = devs.Count(d => d.IsRelay);
        int buttons = devs.Count - relays;
        var parts = new List<string>();
        if (relays > 0)
        {
            // Если все реле пары Ethernet - так и подписано, иначе просто "Реле".
            string kind = devs.Count(d => d.IsRelay && d.IsEthernet) == relays ? "Ethernet-реле" : "Реле";
            parts.Add(relays == 1 ? kind : $"{kind} ×{relays}");
        }
        if (buttons > 0) parts.Add(buttons == 1 ? "Кнопка" : $"Кнопки ×{buttons}");
        // The pair is marked Standalone only when all its devices are; a partial match is marked
        // "смешанная".
        sb.Append($"<td>{string.Join(" + ", parts)}" +
            (devs.All(d => d.Standalone) ? " <span class=\"muted\">· Standalone</span>"
             : devs.Any(d => d.Standalone) ? " <span class=\"muted\">· смешанная</span>" : "") + "</td>");

        // Missing versions appear as "v8-". Duplicates are removed and the rest sorted by the
        // default string comparer, so {"v9", "v17"} is shown as "v17, v9".
        var versions = devs.Select(d => d.Version ?? "v8-").Distinct().OrderBy(v => v).ToList();
        // This is the same rule as the device row: only devices with a known version whose
        // published version exists and differs raise the pair's update flag.
        bool updateAvailable = devs.Any(d => d.Version is not null && fwOf(d).Version is string v && v != d.Version);
        sb.Append($"<td><span class=\"mono\">{Html.Encode(string.Join(", ", versions))}</span>");
        if (updateAvailable) sb.Append("<div class=\"warn\">есть обновление</div>");
        sb.Append("</td>");

        int online = devs.Count(d => d.Online);
        // All online gives ok, none gives off, and anything between gives warn. Example: 1 of 2
        // online shows "на связи 1 из 2" in warn colour; a single online device shows just "на
        // связи", without "все".
        string cls = online == devs.Count ? "ok" : online == 0 ? "off" : "warn";
        sb.Append(online == devs.Count
            ? "<td class=\"ok\">на связи" + (devs.Count > 1 ? " все" : "") + "</td>"
            : $"<td class=\"{cls}\">на связи {online} из {devs.Count}</td>");

        // Напряжение каждой кнопки пары отдельной строкой.
        var batteries = devs.Where(d => !d.IsRelay && d.Battery is not null).ToList();
        // Only buttons with battery data are listed. Relays and buttons without a reading leave
        // the cell empty.
        if (batteries.Count == 0)
        {
            sb.Append("<td></td>");
        }
        else
        {
            sb.Append("<td>");
            foreach (var b in batteries)
            {
                var (text, cls2) = BatteryText(b.Battery!);
                sb.Append($"<div><span class=\"mono\">{Volts(b.Battery!)}</span> <span class=\"{cls2}\">{text}</span></div>");
            }
            sb.Append("</td>");
        }

        // Three empty cells pad the row to the eight header columns.
        sb.Append("<td></td><td></td><td></td></tr>");
    }

    /// Подпись состояния батареи и цвет - общие для строки устройства и строки пары.
    private static (string Text, string Cls) BatteryText(Battery b) => b.State switch
    {
        "charging" => ("зарядка", "ok"),
        "low" => ("пора заряжать", "warn"),
        "nosensor" => ("нет датчика", "muted"),
        _ => ("в порядке", "")
    };

    /// <summary>
    /// With no sensor a dash replaces the voltage. Otherwise two decimals with a comma separator,
    /// e.g. 3.7 gives "3,70 В".
    /// </summary>
    private static string Volts(Battery b) => b.State == "nosensor" ? "—" : b.Volts.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " В";

    /// <summary>
    /// Напряжение и состояние батареи кнопки. Если кнопка не на связи - то же, но подписано,
    /// когда был замер. У реле ячейка пустая, у кнопки без данных - прочерк.
    /// </summary>
    private static void BatteryCell(StringBuilder sb, DeviceView d)
    {
        // Relays get an empty cell and buttons without a reading get a dash, so the two cases stay
        // distinguishable.
        if (d.IsRelay || d.Battery is not { } b)
        {
            sb.Append($"<td class=\"muted\">{(d.IsRelay ? "" : "—")}</td>");
            return;
        }

        var (text, cls) = BatteryText(b);

        sb.Append($"<td><span class=\"mono\">{Volts(b)}</span>");
        sb.Append($"<div class=\"{cls}\">{text}</div>");
        // The measurement age is added only when offline, because an online button's reading is
        // assumed current.
        if (!d.Online) sb.Append($"<div class=\"muted\">замер {Ago(b.At)}</div>");
        sb.Append("</td>");
    }

    /// <summary>
    /// utc must be a UTC time, because it is subtracted from DateTime.UtcNow.
    /// </summary>
    private static string Ago(DateTime utc) => Duration(DateTime.UtcNow - utc) + " назад";

    /// <summary>
    /// Each range shows its two largest units, e.g. 90 minutes gives "1 ч 30 мин" and 50 hours "2 д
    /// 2 ч". A negative span from a future time falls into the first branch.
    /// </summary>
    private static string Duration(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return "меньше минуты";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes} мин";
        if (t.TotalDays < 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин";
        return $"{(int)t.TotalDays} д {t.Hours} ч";
    }
}
