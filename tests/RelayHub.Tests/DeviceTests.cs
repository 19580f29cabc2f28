/*
 * Drives the device WebSocket endpoint with Board clients that send a hello line and then text
 * commands. Each test checks what the server sends back, the close reason when it refuses, and
 * what the cabinet API then shows. The hello decides acceptance, and accepted buttons reach a
 * relay only through the button list that relay reports. Steps often wait on a log line because
 * reports are handled asynchronously. The last test opens the server's own SQLite file to make its
 * writes fail, then checks that the change is still written later.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace RelayHub.Tests;

/// <summary>Devices on /ws: hello, routing between buttons and relays, reports, memory.</summary>
public class DeviceTests
{
    [Fact]
    public async Task Cloud_accepts_a_factory_code_with_its_key()
    {
        await using var s = await Server.StartAsync(false);
        var (code, key) = await s.FactoryAsync("button", "b0001");
        // The hello joins role, code and key with colons, using the key FactoryAsync issued with
        // this code.
        await using var button = await s.BoardAsync($"HELLO:button:{code}:{key}");
        await button.SendAsync("PING");
        // The PING is answered, so the hello was accepted; the answer is RELAY_OFFLINE because no
        // relay lists this button.
        Assert.Equal("RELAY_OFFLINE", await button.ReceiveAsync());
    }

    [Fact]
    public async Task Hello_refusals_legacy_hello_plain_http_and_tries_per_address()
    {
        await using var s = await Server.StartAsync(false);
        var (code, key) = await s.FactoryAsync("button", "b0002");
        // Opens a board with the given hello and returns the close reason. A null from
        // ReceiveAsync shows the server closed without sending anything.
        async Task<string?> Refused(string hello)
        {
            await using var d = await s.BoardAsync(hello);
            Assert.Null(await d.ReceiveAsync());
            return d.Ws.CloseStatusDescription;
        }
        // An unknown code and a wrong key for a known code both give bad key, so the answer does
        // not reveal which was wrong.
        Assert.Equal("bad key", await Refused($"HELLO:button:{Factory.NewCode()}:{key}"));
        Assert.Equal("bad key", await Refused($"HELLO:button:{code}:{Factory.NewKey()}"));
        // A known code under another valid role gives bad role, while a role the server does not
        // recognise gives bad hello.
        Assert.Equal("bad role", await Refused($"HELLO:relay:{code}:{key}"));
        Assert.Equal("bad hello", await Refused($"HELLO:lamp:{code}:{key}"));
        // A hello with a role and a single field is answered with OTA instead of being refused.
        await using (var legacy = await s.BoardAsync("HELLO:relay:ABC"))
            Assert.Equal("OTA", await legacy.ReceiveAsync());
        // A plain GET that is not a WebSocket upgrade gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Api().GetAsync("/ws")).Status);

        // 30 tries from one address in 10 minutes; the 31st is refused.
        for (var i = 0; i < 30; i++)
            await using (var d = await s.BoardAsync("HELLO", "198.51.100.2")) Assert.Null(await d.ReceiveAsync());
        await using var over = await s.BoardAsync("HELLO", "198.51.100.2");
        // This refusal comes at the handshake, so it shows in the upgrade's HTTP status and not in
        // a close reason.
        Assert.Equal(HttpStatusCode.TooManyRequests, over.Ws.HttpStatusCode);
    }

    [Fact]
    public async Task Self_hosted_registers_an_unknown_code_at_its_first_hello_and_keeps_its_key()
    {
        await using var s = await Server.StartAsync(true);
        // NewHello makes a code and key this server has not seen, and the first hello registers
        // them.
        var hello = Server.NewHello("button");
        await using (var first = await s.BoardAsync(hello))
        {
            await first.SendAsync("PING");
            Assert.Equal("RELAY_OFFLINE", await first.ReceiveAsync());
        }
        // The same code with a new key is refused, so the key from the first hello is kept.
        await using var other = await s.BoardAsync($"HELLO:button:{Server.CodeOf(hello)}:{Factory.NewKey()}");
        Assert.Null(await other.ReceiveAsync());
        Assert.Equal("bad key", other.Ws.CloseStatusDescription);
    }

    [Fact]
    public async Task Presses_go_to_the_relay_that_lists_the_button_and_states_come_back()
    {
        await using var s = await Server.StartAsync(true);
        var buttonHello = Server.NewHello("button");
        await using var relay = await s.BoardAsync(Server.NewHello("relay"));
        // The relay lists the button before the button connects. The log wait below makes sure
        // both reports were processed before the button joins.
        await relay.SendAsync("CFG:mode=trigger;btn=" + Server.CodeOf(buttonHello));
        await relay.SendAsync("VER:60");
        await s.WaitLogAsync("реле .*: прошивка 60");
        await using var button = await s.BoardAsync(buttonHello);
        // PRESS and RELEASE from the button reach the relay unchanged, and the relay's STATE line
        // goes back to the button.
        await button.SendAsync("PRESS");
        Assert.Equal("PRESS", await relay.ReceiveAsync());
        await button.SendAsync("RELEASE");
        Assert.Equal("RELEASE", await relay.ReceiveAsync());
        await relay.SendAsync("STATE:1");
        Assert.Equal("STATE:1", await button.ReceiveAsync());
        // Closing the relay informs its connected button with RELAY_OFFLINE.
        await relay.DisposeAsync();
        Assert.Equal("RELAY_OFFLINE", await button.ReceiveAsync());
    }

    [Fact]
    public async Task Standalone_relay_sends_its_lan_address_to_its_standalone_buttons_only()
    {
        await using var s = await Server.StartAsync(true);
        var standalone = Server.NewHello("button-standalone");
        var plain = Server.NewHello("button");
        await using var relay = await s.BoardAsync(Server.NewHello("relay-standalone"));
        await relay.SendAsync($"CFG:btn={Server.CodeOf(standalone)},{Server.CodeOf(plain)}");
        await relay.SendAsync("LANIP:192.168.1.50");
        await s.WaitLogAsync("локальный адрес 192.168.1.50");
        // The standalone button gets the known LAN address as soon as it joins, and each later
        // LANIP report is pushed to it again.
        await using var button = await s.BoardAsync(standalone);
        Assert.Equal("RELAYIP:192.168.1.50", await button.ReceiveAsync());
        await relay.SendAsync("LANIP:192.168.1.51");
        Assert.Equal("RELAYIP:192.168.1.51", await button.ReceiveAsync());
        // A plain button is not paired with a standalone relay.
        await using var other = await s.BoardAsync(plain);
        await other.SendAsync("PRESS");
        Assert.Equal("RELAY_OFFLINE", await other.ReceiveAsync());
    }

    [Fact]
    public async Task Reports_update_the_device_in_the_cabinet_and_RESET_unbinds_it()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, button, relayHello, buttonHello, relayId, buttonId) = pair;

        // VER with eth sets version 61 and network ethernet. OTASTATUS sets otaStatus, CFG with
        // auto=1 sets autoUpdate, LANIP sets lanIp, and MODE impulse 3 sets mode and pulseSec.
        foreach (var m in new[] { "VER:61:x:eth", "OTASTATUS:готово", "CFG:net=g;auto=1;mode=impulse;pulse=3", "LANIP:10.0.0.7", "MODE:impulse:3" })
            await relay.SendAsync(m);
        await button.SendAsync("BATT:3.61:low");
        // Polls until both the last relay report and the button's battery report are visible.
        await Server.Until(async () => (await admin.DeviceAsync(relayId))?.GetProperty("pulseSec").ValueKind == System.Text.Json.JsonValueKind.Number
            && (await admin.DeviceAsync(buttonId))?.GetProperty("battery").ValueKind == System.Text.Json.JsonValueKind.Object);
        var r = (await admin.DeviceAsync(relayId))!.Value;
        Assert.Equal("61", r.GetProperty("version").GetString());
        Assert.Equal("ethernet", r.GetProperty("network").GetString());
        Assert.Equal("готово", r.GetProperty("otaStatus").GetString());
        Assert.Equal("10.0.0.7", r.GetProperty("lanIp").GetString());
        Assert.Equal("impulse", r.GetProperty("mode").GetString());
        Assert.True(r.GetProperty("settings").GetProperty("autoUpdate").GetBoolean());
        Assert.Equal("low", (await admin.DeviceAsync(buttonId))!.Value.GetProperty("battery").GetProperty("state").GetString());

        // RESET is confirmed with RESETOK and removes the device from the cabinet, so DeviceAsync
        // returns null.
        await relay.SendAsync("RESET");
        Assert.Equal("RESETOK", await relay.ExpectAsync("RESETOK"));
        Assert.Null(await admin.DeviceAsync(relayId));
    }

    [Fact]
    public async Task Device_states_survive_a_restart_and_come_back_offline()
    {
        var hello = Server.NewHello("relay");
        string dir, chip;
        await using (var s = await Server.StartAsync(true))
        {
            dir = s.Dir;
            var admin = await s.LoginAsync();
            await using var relay = await s.BoardAsync(hello);
            await relay.SendAsync("VER:62");
            await s.WaitLogAsync("прошивка 62");
            chip = await admin.ClaimAsync(hello);
            // A live socket would hold the host's graceful stop until its timeout.
            await relay.DisposeAsync();
            await s.WaitLogAsync("отключение");
            await s.StopAsync();
        }
        // A new server on the same data folder keeps the stored version but shows the device
        // offline, since no board has reconnected.
        await using var again = await Server.StartAsync(true, dir: dir);
        var d = (await (await again.LoginAsync()).DeviceAsync(chip))!.Value;
        Assert.Equal("62", d.GetProperty("version").GetString());
        Assert.False(d.GetProperty("online").GetBoolean());

        // A save that fails once leaves the changes to the next one.
        using var db = new AppDb(new DbContextOptionsBuilder<AppDb>().UseSqlite($"Data Source={dir}/relay.db").Options);
        // A trigger on the same SQLite file aborts every update of Devices, so the server's save
        // after VER:63 fails.
        db.Database.ExecuteSqlRaw("CREATE TRIGGER down BEFORE UPDATE ON Devices BEGIN SELECT RAISE(ABORT, 'down'); END");
        await using (var relay = await again.BoardAsync(hello))
        {
            await relay.SendAsync("VER:63");
            await again.WaitLogAsync("прошивка 63");
        }
        await again.WaitLogAsync("отключение");
        await again.WaitLogAsync("Не удалось записать состояние", 40000);
        // Dropping the trigger before StopAsync lets the write that failed earlier succeed at stop
        // or on a later save.
        db.Database.ExecuteSqlRaw("DROP TRIGGER down");
        await again.StopAsync();
        // The row is read straight from the file after the stop, so 63 there shows the pending
        // change was not lost.
        Assert.Equal("63", db.Devices.AsNoTracking().Single(x => x.ChipId == chip).Version);
    }
}
