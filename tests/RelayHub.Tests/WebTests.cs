/*
 * Checks the HTTP behaviour of a running server: /health and its change to 503 when device states
 * cannot be saved, static cabinet pages with folder redirects and cache headers, and connection
 * limits and log lines keyed by the client address a proxy forwards. Each test starts its own
 * server. The health test breaks the database from outside through AppDb while the server keeps
 * running.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace RelayHub.Tests;

/// <summary>/health, the cabinet's pages, and the server behind a proxy.</summary>
public class WebTests
{
    [Fact]
    public async Task Health_is_ok_and_turns_503_when_device_states_cannot_be_written()
    {
        await using var s = await Server.StartAsync(true);
        var ok = await s.Api().GetAsync("/health");
        Assert.Equal(HttpStatusCode.OK, ok.Status);
        Assert.Equal("ok", ok.Json.GetProperty("status").GetString());

        // Dropping Devices while the server runs makes the next device-state write fail.
        using (var db = new AppDb(new DbContextOptionsBuilder<AppDb>().UseSqlite($"Data Source={s.Dir}/relay.db").Options))
            db.Database.ExecuteSqlRaw("DROP TABLE Devices");
        // A relay joining gives the server a device state to write.
        await using var relay = await s.JoinAsync(Server.NewHello("relay"));
        // Polls for up to 40000 ms, because the failed write may reach /health only after a delay.
        await Server.Until(async () => (await s.Api().GetAsync("/health")).Status == HttpStatusCode.ServiceUnavailable, 40000);
        Assert.Equal("fail", (await s.Api().GetAsync("/health")).Json.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Cabinet_pages_redirect_folders_set_cache_headers_and_the_root_leads_to_the_cabinet()
    {
        var site = Server.TempDir();
        Directory.CreateDirectory(Path.Combine(site, "cabinet", "devices"));
        Directory.CreateDirectory(Path.Combine(site, "cabinet", "_astro"));
        File.WriteAllText(Path.Combine(site, "cabinet", "index.html"), "<p>cabinet</p>");
        File.WriteAllText(Path.Combine(site, "cabinet", "devices", "index.html"), "<p>devices</p>");
        File.WriteAllText(Path.Combine(site, "cabinet", "_astro", "app.js"), "1");
        File.WriteAllText(Path.Combine(site, "robots.txt"), "robots");
        // CABINET_DIR points at cabinet inside a temporary site folder; robots.txt sits one level
        // above it and must still be served at /robots.txt.
        await using var s = await Server.StartAsync(true, new() { ["CABINET_DIR"] = Path.Combine(site, "cabinet") });
        var api = s.Api();

        // A folder path without a trailing slash gets a 301 to the slash form, and the query
        // string is kept.
        var folder = await api.GetAsync("/cabinet/devices?x=1");
        Assert.Equal(HttpStatusCode.MovedPermanently, folder.Status);
        Assert.Equal("/cabinet/devices/?x=1", folder.Msg.Headers.Location!.ToString());
        var page = await api.GetAsync("/cabinet/devices/");
        Assert.Equal("<p>devices</p>", page.Text);
        // HTML pages are sent with no-cache, while files under _astro are marked immutable.
        Assert.Equal("no-cache", page.Msg.Headers.CacheControl!.ToString());
        Assert.Equal("nosniff", page.Msg.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Contains("immutable", (await api.GetAsync("/cabinet/_astro/app.js")).Msg.Headers.CacheControl!.ToString());
        // The root redirects to the cabinet.
        Assert.Equal("/cabinet/", (await api.GetAsync("/")).Msg.Headers.Location!.ToString());
        Assert.Equal("robots", (await api.GetAsync("/robots.txt")).Text);
    }

    [Fact]
    public async Task Forwarded_address_from_a_proxy_keys_the_limits_and_the_log()
    {
        await using var s = await Server.StartAsync(true);
        var live = new List<Board>();
        // Ten connections from one forwarded address fill its limit, so the eleventh is refused
        // with 429 and logged with that address.
        for (var i = 0; i < 10; i++) live.Add(await s.BoardAsync(null, "203.0.113.7"));
        await using (var over = await s.BoardAsync(null, "203.0.113.7"))
            Assert.Equal(HttpStatusCode.TooManyRequests, over.Ws.HttpStatusCode);
        await s.WaitLogAsync("203.0.113.7: слишком много подключений");
        // A different forwarded address is not held by the first one's limit; a button with no
        // relay online gets RELAY_OFFLINE in reply to PING.
        await using (var other = await s.BoardAsync(Server.NewHello("button"), "203.0.113.8"))
        {
            await other.SendAsync("PING");
            Assert.Equal("RELAY_OFFLINE", await other.ReceiveAsync());
        }
        // The ten boards stay open until here so the limit stays full through the checks above.
        foreach (var b in live) await b.DisposeAsync();
    }
}
