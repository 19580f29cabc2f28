/*
 * Drives the operator side of the cloud server: the Basic-auth /stats page, its OTA form and the
 * factory route that issues device codes and keys. The first test claims and connects a relay,
 * scrapes the page's hidden id and csrf fields with regular expressions and posts them back to
 * send an update. The second checks that the page needs its password and that ten wrong logins
 * block the address on both routes. The third checks that replacing a chip's code closes the old
 * connection and refuses the old code, while the new one works.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace RelayHub.Tests;

/// <summary>The cloud's /stats page and the factory route.</summary>
public class OperatorTests
{
    [Fact]
    public async Task Stats_shows_devices_with_owners_and_Update_sends_OTA()
    {
        await using var s = await Server.StartAsync(false);
        // Gives a fresh factory code for chip d0001, which the owner claims before the relay
        // connects with it.
        var (code, key) = await s.FactoryAsync("relay", "d0001");
        await (await s.SignUpAsync("owner@example.com")).PostAsync("/api/devices/claim", new { code });
        // A hello has the form HELLO:role:code:key.
        await using var relay = await s.BoardAsync($"HELLO:relay:{code}:{key}");
        await relay.SendAsync("VER:65");
        await s.WaitLogAsync("прошивка 65");

        var page = await s.Api().SendAsync(HttpMethod.Get, "/stats", null, Server.BasicAuth());
        Assert.Contains("Состояние сервера", page.Text);
        Assert.Contains("owner@example.com", page.Text);
        // Both captures come from the hidden inputs of the page's update form; if the markup
        // changes they become empty strings.
        var id = Regex.Match(page.Text, "name=\"id\" value=\"(\\w+)\"").Groups[1].Value;
        var csrf = Regex.Match(page.Text, "name=\"csrf\" value=\"(\\w+)\"").Groups[1].Value;

        // Local helper posting the form as url-encoded fields with the stats login, since
        // BasicAuth returns a request-tuning action.
        Task<Res> Post(string connId, string token) => s.Api().SendAsync(HttpMethod.Post, "/stats/ota", null, r =>
        {
            Server.BasicAuth()(r);
            r.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = connId, ["csrf"] = token });
        });
        // A wrong csrf token is refused with 400 before any command reaches the relay.
        Assert.Equal(HttpStatusCode.BadRequest, (await Post(id, "stale")).Status);
        // The shared handler does not follow redirects, so the Location header can be read
        // directly.
        Assert.Equal("/stats?msg=sent", (await Post(id, csrf)).Msg.Headers.Location!.ToString());
        Assert.Equal("OTA", await relay.ReceiveAsync());
        // An unknown connection id with a valid token redirects with msg=offline.
        Assert.Equal("/stats?msg=offline", (await Post("gone", csrf)).Msg.Headers.Location!.ToString());
        Assert.Contains("Команда на обновление отправлена", (await s.Api().SendAsync(HttpMethod.Get, "/stats?msg=sent", null, Server.BasicAuth())).Text);
    }

    [Fact]
    public async Task Stats_needs_its_password_and_blocks_an_address_after_ten_wrong_ones()
    {
        // A null value removes STATS_PASSWORD; the page then answers 404 even with credentials.
        await using (var off = await Server.StartAsync(false, new() { ["STATS_PASSWORD"] = null }))
            Assert.Equal(HttpStatusCode.NotFound, (await off.Api().SendAsync(HttpMethod.Get, "/stats", null, Server.BasicAuth())).Status);

        await using var s = await Server.StartAsync(false, new() { ["STATS_USER"] = "ops" });
        var none = await s.Api().GetAsync("/stats");
        Assert.Equal(HttpStatusCode.Unauthorized, none.Status);
        Assert.Contains("Basic", none.Msg.Headers.WwwAuthenticate.ToString());
        // BasicAuth defaults to user "admin" while STATS_USER is "ops", so the right password with
        // the wrong user is refused and counts as the first failure.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Api().SendAsync(HttpMethod.Get, "/stats", null, Server.BasicAuth())).Status);
        // One plus nine makes ten failures; the next request is blocked with 429 even with the
        // right login.
        for (var i = 0; i < 9; i++)
            await s.Api().SendAsync(HttpMethod.Get, "/stats", null, Server.BasicAuth("ops", "wrong"));
        var right = Server.BasicAuth("ops");
        // The block holds against correct credentials too, and it reaches the factory route.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await s.Api().SendAsync(HttpMethod.Get, "/stats", null, right)).Status);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await s.Api().SendAsync(HttpMethod.Post, "/api/factory/codes", new { kind = "relay", chipId = "1" }, right)).Status);
    }

    [Fact]
    public async Task Factory_gives_a_code_and_key_and_replace_forgets_the_old_code()
    {
        await using var s = await Server.StartAsync(false);
        var (code, key) = await s.FactoryAsync("button", "F00D");
        Assert.True(Factory.IsCode(code));
        Assert.Equal(Factory.KeyLength, key.Length);
        await using var old = await s.BoardAsync($"HELLO:button:{code}:{key}");
        // The log shows the chip id in lower case although it was sent as F00D.
        await s.WaitLogAsync("подключение: кнопка f00d");

        var again = await s.Api().SendAsync(HttpMethod.Post, "/api/factory/codes", new { kind = "button", chipId = "f00d" }, Server.BasicAuth());
        // Asking again for the same chip, in another case, without replace gives 409.
        Assert.Equal(HttpStatusCode.Conflict, again.Status);
        var (newCode, newKey) = await s.FactoryAsync("button", "f00d", replace: true);
        // Replacing closes the old device's socket with the reason "code replaced".
        Assert.Null(await old.ReceiveAsync());
        Assert.Equal("code replaced", old.Ws.CloseStatusDescription);
        await using (var stale = await s.BoardAsync($"HELLO:button:{code}:{key}"))
            Assert.Null(await stale.ReceiveAsync());
        await using var fresh = await s.BoardAsync($"HELLO:button:{newCode}:{newKey}");
        await fresh.SendAsync("PING");
        // The new code is accepted; its PING gets an answer, here RELAY_OFFLINE.
        Assert.Equal("RELAY_OFFLINE", await fresh.ReceiveAsync());

        // An unknown kind, a chip id such as "xyz", and a missing login are each refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Api().SendAsync(HttpMethod.Post, "/api/factory/codes", new { kind = "lamp", chipId = "1" }, Server.BasicAuth())).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Api().SendAsync(HttpMethod.Post, "/api/factory/codes", new { kind = "relay", chipId = "xyz" }, Server.BasicAuth())).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Api().PostAsync("/api/factory/codes", new { kind = "relay", chipId = "1" })).Status);
    }
}
