/*
 * Calls the server's parsing helpers directly, without starting a process. DeviceCfg turns
 * semicolon-separated key=value settings into a dictionary and back, reads button codes, compares
 * settings and maps them to JSON. PublishedFw reads a firmware folder made of project.json,
 * firmware.bin and history.json. Edition.ReadConfig parses the lines of a settings file.
 */
namespace RelayHub.Tests;

/// <summary>Device settings strings, published firmware, the settings file.</summary>
public class RulesTests
{
    [Fact]
    public void Device_settings_parse_format_and_compare()
    {
        // A later duplicate wins, so auto is 0. The srv value takes the rest of the string,
        // including ';' and '='.
        var d = DeviceCfg.Parse("net=g;auto=1;auto=0;srv=wss://a;b;=x");
        Assert.Equal("0", d["auto"]);
        Assert.Equal("wss://a;b;=x", d["srv"]);
        // An entry with an empty key stops parsing, so only net survives before it.
        Assert.Equal(["net"], DeviceCfg.Parse("net=s;=broken;auto=1").Keys);
        d["zzz"] = "1";
        d["btn"] = "A";
        // Format drops the unknown key zzz and writes the known keys in a fixed order: net, auto,
        // btn, srv.
        Assert.Equal("net=g;auto=0;btn=A;srv=wss://a;b;=x", DeviceCfg.Format(d));

        var a = Factory.NewCode();
        var b = Factory.NewCode();
        // Keeps valid codes in order and drops empty, invalid and repeated entries; without a btn
        // key the result is null.
        Assert.Equal([a, b], DeviceCfg.Buttons($"btn={a},,nonsense,{b},{a}"));
        Assert.Null(DeviceCfg.Buttons("net=g"));
        // Every pair of the second string must be present in the first; order and extra keys do
        // not matter.
        Assert.True(DeviceCfg.Satisfies("net=g;auto=1;mode=trigger", "auto=1;net=g"));
        Assert.False(DeviceCfg.Satisfies("net=g", "net=g;auto=1"));

        // The default host with wss, spaces, upper case and a trailing slash normalizes to the
        // empty string.
        Assert.Equal("", DeviceCfg.NormalizeServer(" wss://" + DeviceCfg.DefaultHost.ToUpperInvariant() + "/ "));
        // Only that exact host counts: a longer host name or another scheme is returned as given.
        Assert.Equal("https://" + DeviceCfg.DefaultHost + ".evil", DeviceCfg.NormalizeServer("https://" + DeviceCfg.DefaultHost + ".evil"));
        Assert.Equal("http://" + DeviceCfg.DefaultHost, DeviceCfg.NormalizeServer("http://" + DeviceCfg.DefaultHost));

        // net=s maps to global false; mode=toggle and the non-numeric pulse become null; sleep=5
        // becomes sleepMin 5.
        var json = System.Text.Json.JsonSerializer.SerializeToElement(DeviceCfg.ToJson("net=s;mode=toggle;pulse=x;sleep=5"));
        Assert.False(json.GetProperty("global").GetBoolean());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, json.GetProperty("mode").ValueKind);
        Assert.Equal(System.Text.Json.JsonValueKind.Null, json.GetProperty("pulseSec").ValueKind);
        Assert.Equal(5, json.GetProperty("sleepMin").GetInt32());
    }

    [Fact]
    public void Published_firmware_takes_notes_from_history_and_keeps_what_it_read_before_a_fault()
    {
        var dir = Server.TempDir();
        var ch = Directory.CreateDirectory(Path.Combine(dir, "relay")).FullName;
        File.WriteAllText(Path.Combine(ch, "project.json"), "{\"version\":\"v3\",\"notes\":\"из проекта\"}");
        File.WriteAllBytes(Path.Combine(ch, "firmware.bin"), new byte[10]);
        File.WriteAllText(Path.Combine(ch, "history.json"), "[{\"version\":\"v2\",\"notes\":\"старая\"},{\"version\":\"\"}]");
        var fw = PublishedFw.Read(dir, "relay");
        // The list starts with the project's version, then the history entries; the entry with an
        // empty version is left out.
        Assert.Equal(["v3", "v2"], fw.History.Select(h => h.Version));
        Assert.Equal("из проекта", fw.Notes);
        Assert.Equal(10, fw.Size);
        Assert.Equal("старая", fw.NotesFor("v2"));

        File.WriteAllText(Path.Combine(ch, "history.json"), "[{\"version\":\"v3\",\"notes\":\"из истории\"}]");
        // A history entry for the current version takes precedence over the project's notes.
        Assert.Equal("из истории", PublishedFw.Read(dir, "relay").Notes);

        // With history.json cut short, the version read from project.json survives and the notes
        // report the read error.
        File.WriteAllText(Path.Combine(ch, "history.json"), "[{\"version\":");
        var broken = PublishedFw.Read(dir, "relay");
        Assert.Equal("v3", broken.Version);
        Assert.StartsWith("не удалось прочитать", broken.Notes);
        // A missing channel folder gives a null version instead of throwing.
        Assert.Null(PublishedFw.Read(dir, "button").Version);
    }

    [Fact]
    public void Settings_file_lines_skip_comments_and_strip_quotes()
    {
        var pairs = Edition.ReadConfig(["# comment", "", " PORT = 8080 ", "NAME=\"a b\"", "Q='x'", "HALF=\"x", "=novalue", "noequals", "EMPTY="]).ToList();
        // Keys and values are trimmed, matching quotes are stripped and a lone quote is kept.
        // Comment and empty lines, lines without a key and lines without '=' are skipped, and an
        // empty value stays an empty string.
        Assert.Equal([("PORT", "8080"), ("NAME", "a b"), ("Q", "x"), ("HALF", "\"x"), ("EMPTY", "")], pairs);
    }
}
