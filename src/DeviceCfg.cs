/*
 * Reads and writes device setting strings of the form key=value;key=value and turns them into
 * objects ready for JSON. Parse and Format round-trip through a dictionary, and srv is always
 * written last because its value may contain ';'. Helpers extract the button list, check whether
 * pending settings have been applied, and reduce a server address that points at DefaultHost to an
 * empty string.
 */
namespace RelayHub;

public static class DeviceCfg
{
    public const string DefaultHost = "relay.telbetec.ru";

    public const int MaxServerLength = 63;

    public const int MaxButtons = 8;
    /// <summary>
    /// Parsing stops at the first chunk that has no '=' or starts with '=', and the rest is
    /// dropped. The srv key takes everything after it, so "net=g;srv=a;b" yields net=g and srv=a;b.
    /// With repeated keys the last value wins, and null or empty input gives an empty dictionary.
    /// </summary>
    public static Dictionary<string, string> Parse(string? s)
    {
        var d = new Dictionary<string, string>();
        while (!string.IsNullOrEmpty(s))
        {
            var eq = s.IndexOf('=');
            if (eq <= 0 || s.IndexOf(';', 0, eq) >= 0) break;
            var key = s[..eq];
            if (key == "srv")
            {
                d[key] = s[(eq + 1)..];
                break;
            }
            var end = s.IndexOf(';', eq);
            d[key] = end < 0 ? s[(eq + 1)..] : s[(eq + 1)..end];
            s = end < 0 ? null : s[(end + 1)..];
        }
        return d;
    }

    /// <summary>
    /// Keys missing from this list are silently dropped by Format.
    /// </summary>
    static readonly string[] Order = ["net", "auto", "mode", "pulse", "sleep", "btn", "srv"];

    public static string Format(IReadOnlyDictionary<string, string> d)
        => string.Join(';', Order.Where(d.ContainsKey).Select(k => k + "=" + d[k]));

    // список кнопок из конфига; null, если ключа btn нет
    public static List<string>? Buttons(string? cfg)
        => Parse(cfg).TryGetValue("btn", out var b) ? ParseButtons(b) : null;

    /// <summary>
    /// Entries are split on commas with empty ones skipped, filtered by Factory.IsCode, and
    /// de-duplicated while keeping first-seen order.
    /// </summary>
    public static List<string> ParseButtons(string b)
        => b.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(Factory.IsCode).Distinct().ToList();

    // все ключи из pending уже есть в cfg с теми же значениями
    public static bool Satisfies(string cfg, string pending)
    {
        var have = Parse(cfg);
        return Parse(pending).All(p => have.TryGetValue(p.Key, out var v) && v == p.Value);
    }

    public static string NormalizeServer(string? s)
    {
        var v = (s ?? "").Trim();
        var host = v;
        if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host[8..];
        else if (host.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)) host = host[6..];
        else if (host.Contains("://")) return v;

        if (!host.StartsWith(DefaultHost, StringComparison.OrdinalIgnoreCase)) return v;
        var rest = host[DefaultHost.Length..];
        if (rest.StartsWith(":443")) rest = rest[4..];
        return rest.TrimEnd('/', ' ') == "" ? "" : v;
    }

    /// <summary>
    /// Malformed values become null instead of errors. A net value of "g" means true and any other
    /// value means false, mode accepts only trigger or impulse, and pulse and sleep must parse as
    /// int. An empty cfg gives an object whose fields are all null.
    /// </summary>
    public static object? ToJson(string? cfg)
    {
        if (cfg is null) return null;
        var d = Parse(cfg);
        return new
        {
            global = d.TryGetValue("net", out var n) ? n == "g" : (bool?)null,
            autoUpdate = d.TryGetValue("auto", out var a) ? a == "1" : (bool?)null,
            mode = d.TryGetValue("mode", out var mo) && (mo == "trigger" || mo == "impulse") ? mo : null,
            pulseSec = d.TryGetValue("pulse", out var p) && int.TryParse(p, out var pv) ? pv : (int?)null,
            sleepMin = d.TryGetValue("sleep", out var sl) && int.TryParse(sl, out var slv) ? slv : (int?)null,
            server = d.TryGetValue("srv", out var srv) ? srv : null,
        };
    }
}
