/*
 * Drives the device cabinet HTTP API end to end against a freshly started Server, with Board
 * connections on the device socket acting as hardware. Each test starts its own server, or a Pair
 * that deconstructs into a server, a logged-in admin, a relay board, a button board, their hellos
 * and their chip ids. The usual order is: make the server learn a device, through a FactoryAsync
 * code or a board joining; claim it; then check what the API returns and what text the board
 * receives. Board reports are handled asynchronously, so many steps first wait on a log line or
 * poll with Server.Until, since an early assertion would see the old state.
 */
using System.Net;
using System.Text.Json;

namespace RelayHub.Tests;

/// <summary>Devices in the cabinet: claim, list, commands, settings, links, buttons, events.</summary>
public class CabinetTests
{
    /// <summary>
    /// Reads the property through JsonElement.ToString. A JSON string comes back unquoted, and any
    /// other kind comes back as its raw JSON text. A missing property throws KeyNotFoundException
    /// instead of failing an assertion.
    /// </summary>
    static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    [Fact]
    public async Task Lookup_and_claim_by_a_code_typed_with_spaces_and_hyphens()
    {
        await using var s = await Server.StartAsync(false);
        var (code, _) = await s.FactoryAsync("relay-eth", "e0001");
        var api = await s.SignUpAsync("owner@example.com");
        // Reformats the code the way a person might type it: four characters, a space, the next
        // four, a hyphen, then the rest, all lower-cased. For example, ABCDEFGHJKLM becomes abcd
        // efgh-jklm. Lookup and claim both have to map this back to the stored device.
        var typed = $"{code[..4]} {code[4..8]}-{code[8..]}".ToLowerInvariant();
        var found = (await api.PostAsync("/api/devices/lookup", new { code = typed })).Json.GetProperty("device");
        Assert.Equal("ethernet", Str(found, "network"));
        // An unclaimed device reports an empty owner; after the claim, the same lookup reports you
        // for the claiming user.
        Assert.Equal("", Str(found, "owner"));
        // The name is padded with spaces to show that the claim trims it before storing.
        var claim = await api.PostAsync("/api/devices/claim", new { code = typed, name = "  Ворота  " });
        Assert.Equal("e0001", Str(claim.Json, "chipId"));
        Assert.Equal("Ворота", Str((await api.DeviceAsync("e0001"))!.Value, "name"));
        // The untouched code resolves as well, so both typed forms reach the same device.
        Assert.Equal("you", Str((await api.PostAsync("/api/devices/lookup", new { code })).Json.GetProperty("device"), "owner"));
    }

    [Fact]
    public async Task Claimed_elsewhere_is_409_and_ten_wrong_codes_an_hour_give_429()
    {
        await using var s = await Server.StartAsync(false);
        var (code, _) = await s.FactoryAsync("relay", "e0002");
        // The first user claims the code, so every later request from the second user meets an
        // owned device.
        await (await s.SignUpAsync("first@example.com")).PostAsync("/api/devices/claim", new { code });
        var other = await s.SignUpAsync("second@example.com");
        Assert.Equal(HttpStatusCode.Conflict, (await other.PostAsync("/api/devices/lookup", new { code })).Status);
        Assert.Equal(HttpStatusCode.Conflict, (await other.PostAsync("/api/devices/claim", new { code })).Status);
        // Random codes are unknown and get 404. All ten pass only if the two 409 answers above
        // were not counted against the limit.
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.NotFound, (await other.PostAsync("/api/devices/lookup", new { code = Factory.NewCode() })).Status);
        // Once the limit is hit, even the valid, known code gets 429, so the block covers all of
        // this user's lookups and not just wrong codes.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await other.PostAsync("/api/devices/lookup", new { code })).Status);
    }

    [Fact]
    public async Task List_pairs_buttons_with_their_relay_and_shows_the_latest_firmware()
    {
        var dir = Server.TempDir();
        // Publishes v70 on the relay channel by writing only a project.json in the data folder
        // that the pair's server will use.
        Directory.CreateDirectory(Path.Combine(dir, "ota", "relay"));
        File.WriteAllText(Path.Combine(dir, "ota", "relay", "project.json"), "{\"version\":\"v70\"}");
        await using var pair = await Pair.StartAsync(dir: dir);
        var (s, admin, relay, _, _, buttonHello, relayId, buttonId) = pair;
        // The relay reports a button list holding the button's code, which is what pairs them,
        // then reports firmware 69. The log wait makes sure both were processed before the API is
        // read.
        await relay.SendAsync($"CFG:btn={Server.CodeOf(buttonHello)}");
        await relay.SendAsync("VER:69");
        await s.WaitLogAsync("прошивка 69");

        var r = (await admin.DeviceAsync(relayId))!.Value;
        // latest comes from the published project.json, not from the 69 the relay reported.
        Assert.Equal("v70", Str(r, "latest"));
        Assert.Equal(buttonId, Str(r.GetProperty("buttons")[0], "chipId"));
        Assert.True(r.GetProperty("online").GetBoolean());
        var b = (await admin.DeviceAsync(buttonId))!.Value;
        // The button names its relay in both pair and relay. Its latest is empty because no button
        // channel was published in this folder.
        Assert.Equal(relayId, Str(b, "pair"));
        Assert.Equal(relayId, Str(b, "relay"));
        Assert.Equal("", Str(b, "latest"));
    }

    [Fact]
    public async Task Operators_see_only_their_granted_relays_and_may_not_claim()
    {
        await using var s = await Server.StartAsync(true);
        var admin = await s.LoginAsync();
        // Two relays join and the admin claims both, but the operator below is granted only the
        // first.
        var granted = Server.NewHello("relay");
        var other = Server.NewHello("relay");
        await using var r1 = await s.JoinAsync(granted);
        await using var r2 = await s.JoinAsync(other);
        var chip = await admin.ClaimAsync(granted);
        await admin.ClaimAsync(other);
        await admin.PostAsync("/api/users", new { login = "ops", password = "ops-pass-1", role = "operator", relays = new[] { chip } });
        var ops = await s.LoginAsync("ops", "ops-pass-1");
        var list = (await ops.GetAsync("/api/devices")).Json.GetProperty("devices");
        // Single fails if the operator's list holds anything other than the one granted relay.
        Assert.Equal(chip, Str(list.EnumerateArray().Single(), "chipId"));
        // The operator role cannot claim, even with the valid code of a device that is already
        // known.
        Assert.Equal(HttpStatusCode.Forbidden, (await ops.PostAsync("/api/devices/claim", new { code = Server.CodeOf(other) })).Status);
        // Commands on a granted relay still work and reach the board as the plain text PRESS.
        Assert.Equal(HttpStatusCode.OK, (await ops.PostAsync($"/api/devices/{chip}/press")).Status);
        Assert.Equal("PRESS", await r1.ReceiveAsync());
    }

    [Fact]
    public async Task Press_and_set_reach_an_online_relay()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, _, hello, _, chip, _) = pair;
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/devices/{chip}/press")).Status);
        Assert.Equal("PRESS", await relay.ReceiveAsync());
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/devices/{chip}/set", new { on = true })).Status);
        Assert.Equal("SET:1", await relay.ReceiveAsync());
    }

    [Fact]
    public async Task Commands_are_limited_per_relay_and_refused_offline_standalone_or_to_a_button()
    {
        await using var s = await Server.StartAsync(true);
        var admin = await s.LoginAsync();
        // One relay, one standalone relay and one button join, and they are claimed in the same
        // order as the hellos.
        var hellos = new[] { Server.NewHello("relay"), Server.NewHello("relay-standalone"), Server.NewHello("button") };
        var boards = new List<Board>();
        foreach (var h in hellos) boards.Add(await s.JoinAsync(h));
        var (relay, standalone, button) = (await admin.ClaimAsync(hellos[0]), await admin.ClaimAsync(hellos[1]), await admin.ClaimAsync(hellos[2]));
        // A standalone relay refuses press with 409 even while its board is connected.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync($"/api/devices/{standalone}/press")).Status);
        // A button is not a command target, and set without an on field is malformed; both give
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{button}/press")).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{relay}/set", new { })).Status);
        // Ten presses on one relay go through, and the eleventh on that relay gets 429.
        for (var i = 0; i < 10; i++) await admin.PostAsync($"/api/devices/{relay}/press");
        Assert.Equal(HttpStatusCode.TooManyRequests, (await admin.PostAsync($"/api/devices/{relay}/press")).Status);
        // After the standalone board closes and the disconnect is logged, Until polls because the
        // refusal may lag the log line.
        await boards[1].DisposeAsync();
        await s.WaitLogAsync("отключение");
        await Server.Until(async () => (await admin.PostAsync($"/api/devices/{standalone}/set", new { on = false })).Status == HttpStatusCode.Conflict);
        // The offline refusal carries a readable reason in the body, checked here by substring.
        Assert.Contains("не в сети", (await admin.PostAsync($"/api/devices/{standalone}/press")).Text);
        foreach (var b in boards) await b.DisposeAsync();
    }

    [Fact]
    public async Task Settings_go_at_once_to_a_device_that_reported_them_or_wait_for_its_report()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, button, relayHello, buttonHello, relayId, buttonId) = pair;
        await relay.SendAsync("CFG:auto=1;mode=trigger");
        await Server.Until(async () => (await admin.DeviceAsync(relayId))!.Value.GetProperty("settings").ValueKind == JsonValueKind.Object);

        // Request names map to device keys and go out as one SETCFG line: mode impulse with
        // pulseSec 5 becomes mode=impulse;pulse=5.
        var sent = await admin.PostAsync($"/api/devices/{relayId}/settings", new { mode = "impulse", pulseSec = 5 });
        Assert.Equal("sent", Str(sent.Json, "status"));
        Assert.Equal("SETCFG:mode=impulse;pulse=5", await relay.ReceiveAsync());

        // The button has reported no settings yet, so the change is stored as queued. When its CFG
        // report arrives, the server answers with the queued values, autoUpdate false as auto=0
        // and sleepMin 30 as sleep=30, overriding what the button reported.
        var queued = await admin.PostAsync($"/api/devices/{buttonId}/settings", new { sleepMin = 30, autoUpdate = false });
        Assert.Equal("queued", Str(queued.Json, "status"));
        await button.SendAsync("CFG:auto=1;sleep=10");
        Assert.Equal("SETCFG:auto=0;sleep=30", await button.ReceiveAsync());
    }

    [Fact]
    public async Task Settings_out_of_range_or_empty_are_400_and_a_never_connected_device_is_409()
    {
        await using var s = await Server.StartAsync(false);
        // The relay is known through FactoryAsync and is claimed, but no board ever connects for
        // it.
        var (code, _) = await s.FactoryAsync("relay", "e0003");
        var api = await s.SignUpAsync("set@example.com");
        await api.PostAsync("/api/devices/claim", new { code });
        var path = "/api/devices/e0003/settings";
        // pulseSec 0 and 3601 are refused while 3600 gets past validation below, so 3600 is the
        // inclusive upper bound.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync(path, new { pulseSec = 0 })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync(path, new { pulseSec = 3601 })).Status);
        // toggle is not an accepted mode, and sleepMin 10 is refused for this relay.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync(path, new { mode = "toggle" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostAsync(path, new { sleepMin = 10 })).Status);
        // Validation runs before the connection check: a valid value reaches the 409 for a device
        // that never reported, and an unknown chip id gives 404.
        Assert.Equal(HttpStatusCode.Conflict, (await api.PostAsync(path, new { pulseSec = 3600 })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await api.PostAsync("/api/devices/nope/settings", new { pulseSec = 5 })).Status);
    }

    [Fact]
    public async Task Link_moves_a_relay_and_its_buttons_together()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, button, relayHello, buttonHello, relayId, buttonId) = pair;
        // Both devices report net=g and the relay lists the button, so the server knows their
        // network and that they belong together.
        await relay.SendAsync($"CFG:net=g;btn={Server.CodeOf(buttonHello)}");
        await button.SendAsync("CFG:net=g");
        await Server.Until(async () => (await admin.DeviceAsync(buttonId))!.Value.GetProperty("settings").ValueKind == JsonValueKind.Object);

        // Linking the button moves its relay too. The reply maps each affected chip id to its
        // delivery status, and both boards receive net=s with the given server.
        var res = await admin.PostAsync($"/api/devices/{buttonId}/link", new { global = false, server = "hub.local:8443" });
        Assert.Equal("sent", Str(res.Json.GetProperty("devices"), relayId));
        Assert.Equal("sent", Str(res.Json.GetProperty("devices"), buttonId));
        Assert.Equal("SETCFG:net=s;srv=hub.local:8443", await relay.ReceiveAsync());
        Assert.Equal("SETCFG:net=s;srv=hub.local:8443", await button.ReceiveAsync());

        // The default host becomes an empty address; bad addresses are refused.
        await admin.PostAsync($"/api/devices/{relayId}/link", new { server = "https://" + DeviceCfg.DefaultHost + ":443/" });
        // The https scheme, port 443 and trailing slash are accepted around the default host, and
        // the relay still gets an empty srv.
        Assert.Equal("SETCFG:net=s;srv=", await relay.ReceiveAsync());
        // A name with a space, a 64-character name and a body without server each give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{relayId}/link", new { server = "a b" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{relayId}/link", new { server = new string('a', 64) })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{relayId}/link", new { })).Status);
    }

    [Fact]
    public async Task Buttons_are_added_by_chip_id_or_code_and_removed_from_a_relay()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, _, relayHello, buttonHello, relayId, buttonId) = pair;
        // A second button joins and leaves at once, so the server has its code on record without a
        // live connection.
        var printed = Server.NewHello("button");
        await using (await s.JoinAsync(printed)) { }
        // An empty btn list is reported so the relay starts with no buttons and its settings
        // become known.
        await relay.SendAsync("CFG:btn=");
        await Server.Until(async () => (await admin.DeviceAsync(relayId))!.Value.GetProperty("settings").ValueKind == JsonValueKind.Object);
        var path = $"/api/devices/{relayId}/buttons";

        // Adding by chip id still sends the button's code, because the relay's list holds codes.
        Assert.Equal("sent", Str((await admin.PostAsync(path, new { add = buttonId })).Json, "status"));
        Assert.Equal("SETCFG:btn=" + Server.CodeOf(buttonHello), await relay.ReceiveAsync());
        // The same button given by its code is a duplicate and gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync(path, new { add = Server.CodeOf(buttonHello) })).Status);
        // A lower-cased code is accepted and sent in its stored form, and new entries are appended
        // after the existing ones, joined by a comma.
        await admin.PostAsync(path, new { add = Server.CodeOf(printed).ToLowerInvariant() });
        Assert.Equal($"SETCFG:btn={Server.CodeOf(buttonHello)},{Server.CodeOf(printed)}", await relay.ReceiveAsync());
        await admin.PostAsync(path, new { remove = Server.CodeOf(buttonHello) });
        Assert.Equal("SETCFG:btn=" + Server.CodeOf(printed), await relay.ReceiveAsync());
        // Removing a code no longer in the list gives 404. Adding a relay's code to a relay, or
        // any code to a button, gives 400.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync(path, new { remove = Server.CodeOf(buttonHello) })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync(path, new { add = Server.CodeOf(relayHello) })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{buttonId}/buttons", new { add = relayId })).Status);
    }

    [Fact]
    public async Task A_relay_takes_at_most_eight_buttons()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, _, _, _, relayId, _) = pair;
        var codes = new List<string>();
        // Nine buttons join and leave so their codes are known, and the relay reports the first
        // eight as its list.
        for (var i = 0; i < 9; i++)
        {
            var h = Server.NewHello("button");
            await using (await s.JoinAsync(h)) codes.Add(Server.CodeOf(h));
        }
        await relay.SendAsync("CFG:btn=" + string.Join(',', codes.Take(8)));
        await Server.Until(async () => (await admin.DeviceAsync(relayId))!.Value.GetProperty("buttons").GetArrayLength() == 8);
        // The ninth add is refused with 400 and a message that names the limit of eight.
        var over = await admin.PostAsync($"/api/devices/{relayId}/buttons", new { add = codes[8] });
        Assert.Equal(HttpStatusCode.BadRequest, over.Status);
        Assert.Contains("до 8", over.Text);
    }

    [Fact]
    public async Task Code_rename_ota_and_remove_with_its_code_and_grants()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, _, hello, _, chip, _) = pair;
        // The code route is a POST whose answer carries Cache-Control no-store, so caches do not
        // keep the device code.
        var code = await admin.PostAsync($"/api/devices/{chip}/code");
        Assert.Equal(Server.CodeOf(hello), Str(code.Json, "code"));
        Assert.Equal("no-store", code.Msg.Headers.CacheControl!.ToString());
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/devices/{chip}/rename", new { name = "  " })).Status);
        // A 50-character name is cut to its first 40 characters instead of being refused; a name
        // of only spaces is refused above.
        await admin.PostAsync($"/api/devices/{chip}/rename", new { name = new string('я', 50) });
        Assert.Equal(new string('я', 40), Str((await admin.DeviceAsync(chip))!.Value, "name"));

        // OTA gets 409 before the relay has reported a version. After VER:63 it is accepted and
        // the board receives OTA.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync($"/api/devices/{chip}/ota")).Status);
        await relay.SendAsync("VER:63");
        await s.WaitLogAsync("прошивка 63");
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/devices/{chip}/ota")).Status);
        Assert.Equal("OTA", await relay.ReceiveAsync());

        // An operator is granted this relay so the test can show that removal drops the grant too.
        await admin.PostAsync("/api/users", new { login = "ops", password = "ops-pass-1", role = "operator", relays = new[] { chip } });
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/devices/{chip}/remove")).Status);
        Assert.Null(await admin.DeviceAsync(chip));
        // Afterwards the operator's list is empty and the old code no longer resolves for a claim.
        Assert.Equal(0, (await (await s.LoginAsync("ops", "ops-pass-1")).GetAsync("/api/devices")).Json.GetProperty("devices").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync("/api/devices/claim", new { code = Server.CodeOf(hello) })).Status);
    }

    [Fact]
    public async Task Events_stream_the_ids_of_changed_devices_of_this_cabinet()
    {
        await using var pair = await Pair.StartAsync();
        var (s, admin, relay, _, hello, _, chip, _) = pair;
        // ResponseHeadersRead makes SendAsync return once headers arrive, so the still-open event
        // stream can be read line by line.
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Get, s.Url + "/api/events");
        // This client shares no cookies with the admin helper, so the session cookie is added by
        // hand.
        req.Headers.Add("Cookie", admin.Cookie);
        using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", res.Content.Headers.ContentType!.MediaType);
        using var reader = new StreamReader(await res.Content.ReadAsStreamAsync());
        // The stream opens with an SSE comment line. The line after it is read and not checked.
        Assert.Equal(": ok", await reader.ReadLineAsync());
        await reader.ReadLineAsync();
        // A version report marks the relay changed, and the stream sends a change event whose data
        // is just the chip id.
        await relay.SendAsync("VER:64");
        Assert.Equal("event: change", await reader.ReadLineAsync());
        Assert.Equal("data: " + chip, await reader.ReadLineAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Api().GetAsync("/api/events")).Status);
    }
}
