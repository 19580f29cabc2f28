/*
 * Runs integration tests over HTTP against a server that each test starts and disposes through
 * Server.StartAsync or Pair.StartAsync. StartAsync(false) gives a server where sign-up works.
 * StartAsync(true) gives one where register and confirm answer 404 and users are managed by an
 * admin. Api clients keep their own session cookie, so two clients act as two browsers. Sign-up
 * codes are read back from the log through WaitLogAsync.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;

namespace RelayHub.Tests;

/// <summary>Sign-up, login, sessions, password change, the cross-site guard, users of a self-hosted server.</summary>
public class AccountTests
{
    [Fact]
    public async Task Sign_up_mails_a_code_and_confirm_signs_the_new_user_in()
    {
        // await using shuts the server down when the test ends, so no state carries over between
        // tests.
        await using var s = await Server.StartAsync(false);
        // SignUpAsync returns a client that is already signed in, which lets the next request
        // reach /api/me without a login call.
        var api = await s.SignUpAsync("new@example.com");
        var me = await api.GetAsync("/api/me");
        Assert.Equal("new@example.com", me.Json.GetProperty("email").GetString());
        // An account created through sign-up gets the owner role.
        Assert.Equal("owner", me.Json.GetProperty("role").GetString());
    }

    [Fact]
    public async Task Sign_up_resend_wait_wrong_code_tries_and_sends_per_address()
    {
        await using var s = await Server.StartAsync(false);
        var api = s.Api();
        var body = new { email = "tries@example.com", password = "password-1" };
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/register", body)).Status);
        // A second register for the same address straight away is refused with 429 because of the
        // resend wait.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await api.PostAsync("/api/auth/register", body)).Status);
        // The pattern matches the line LogMailSender writes for a code, which is how the test
        // obtains the six-digit code.
        var code = await s.WaitLogAsync(@"код для tries@example\.com - (\d{6})");
        // Picks a wrong code that is certain to differ from the real one.
        var wrong = code == "000000" ? "111111" : "000000";
        // Makes five wrong confirm attempts before trying the right code.
        for (var i = 0; i < 5; i++) await api.PostAsync("/api/auth/confirm", new { email = body.email, code = wrong });
        var late = await api.PostAsync("/api/auth/confirm", new { email = body.email, code });
        // After the five failures even the correct code is refused with 400 and an error saying
        // the code is outdated.
        Assert.Equal(HttpStatusCode.BadRequest, late.Status);
        Assert.Contains("устарел", late.Json.GetProperty("error").GetString());
        // Ten codes an hour from one address (tries@ above was the first).
        for (var i = 1; i < 10; i++)
            Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/register", new { email = $"u{i}@example.com", password = "password-1" })).Status);
        // tries@ plus u1 to u9 make ten registrations, so u10 is the eleventh and gets 429, even
        // though it is a new email.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await api.PostAsync("/api/auth/register", new { email = "u10@example.com", password = "password-1" })).Status);
        // The limit is already used up, yet a malformed address still gets 400 rather than 429.
        Assert.Equal(HttpStatusCode.BadRequest, (await s.Api().PostAsync("/api/auth/register", new { email = "not an address", password = "password-1" })).Status);
    }

    [Fact]
    public async Task Self_hosted_server_has_no_sign_up()
    {
        await using var s = await Server.StartAsync(true);
        // On a self-hosted server both sign-up endpoints answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().PostAsync("/api/auth/register", new { email = "a@example.com", password = "password-1" })).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().PostAsync("/api/auth/confirm", new { email = "a@example.com", code = "123456" })).Status);
    }

    [Fact]
    public async Task Login_me_and_logout()
    {
        await using var s = await Server.StartAsync(false);
        await s.SignUpAsync("login@example.com");
        var api = s.Api();
        // A fresh client has no cookie, so /api/me returns 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.GetAsync("/api/me")).Status);
        // A leading space and capital letters in the email still log in, and /api/me reports the
        // address in lower case.
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/login", new { email = " Login@Example.com", password = "password-1" })).Status);
        Assert.Equal("login@example.com", (await api.GetAsync("/api/me")).Json.GetProperty("email").GetString());
        // Keeps the old session cookie so it can be replayed after logout.
        var session = api.Cookie;
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/logout")).Status);
        api.Cookie = session;
        // The replayed cookie is refused, which shows logout ends the session on the server and
        // not only in the client.
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.GetAsync("/api/me")).Status);
    }

    [Fact]
    public async Task Wrong_passwords_are_401_then_429_and_a_half_spent_session_is_renewed()
    {
        await using var s = await Server.StartAsync(false);
        var api = await s.SignUpAsync("renew@example.com");
        // Opens the server's SQLite file directly to change session expiry.
        using (var db = new AppDb(new DbContextOptionsBuilder<AppDb>().UseSqlite($"Data Source={s.Dir}/relay.db").Options))
        {
            // Leaves each session 10 days to run.
            db.Sessions.ExecuteUpdate(x => x.SetProperty(y => y.ExpiresAt, DateTime.UtcNow.AddDays(10)));
            var res = await api.GetAsync("/api/me");
            // The next request renews the session and answers with a fresh Set-Cookie.
            Assert.Contains(res.Msg.Headers.GetValues("Set-Cookie"), c => c.StartsWith(Accounts.CookieName));
            // After renewal the expiry is more than 29 days away.
            Assert.True(db.Sessions.AsNoTracking().Single().ExpiresAt > DateTime.UtcNow.AddDays(29));
        }
        var stranger = s.Api();
        // Ten wrong passwords from another client each get 401.
        for (var i = 0; i < 10; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.PostAsync("/api/auth/login", new { email = "renew@example.com", password = "wrong-pass" })).Status);
        // The eleventh attempt gets 429 even with the right password, so the limit is checked
        // before the password.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await stranger.PostAsync("/api/auth/login", new { email = "renew@example.com", password = "password-1" })).Status);
    }

    [Fact]
    public async Task Password_change_checks_the_current_one_and_ends_other_sessions()
    {
        await using var s = await Server.StartAsync(false);
        var here = await s.SignUpAsync("pw@example.com");
        var there = s.Api();
        await there.PostAsync("/api/auth/login", new { email = "pw@example.com", password = "password-1" });
        // A wrong current password and a too-short new password are each rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await here.PostAsync("/api/me/password", new { current = "wrong-pass", password = "password-2" })).Status);
        Assert.Equal(HttpStatusCode.BadRequest, (await here.PostAsync("/api/me/password", new { current = "password-1", password = "short" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await here.PostAsync("/api/me/password", new { current = "password-1", password = "password-2" })).Status);
        // The client that changed the password keeps its session.
        Assert.Equal(HttpStatusCode.OK, (await here.GetAsync("/api/me")).Status);
        // The other client's session has ended.
        Assert.Equal(HttpStatusCode.Unauthorized, (await there.GetAsync("/api/me")).Status);
        Assert.Equal(HttpStatusCode.OK, (await s.Api().PostAsync("/api/auth/login", new { email = "pw@example.com", password = "password-2" })).Status);
    }

    [Fact]
    public async Task Api_changes_from_another_site_are_refused()
    {
        // Uses a self-hosted server, where the login is the literal admin.
        await using var s = await Server.StartAsync(true);
        var api = s.Api();
        var body = new { email = "admin", password = Server.AdminPassword };
        // Sends a login with a chosen Origin header and blocks on .Result.
        Res Login(string origin) => api.SendAsync(HttpMethod.Post, "/api/auth/login", body, r => r.Headers.Add("Origin", origin)).Result;
        // A foreign origin and the literal null are both refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, Login("https://evil.example").Status);
        Assert.Equal(HttpStatusCode.Forbidden, Login("null").Status);
        // The server's own URL as origin is accepted.
        Assert.Equal(HttpStatusCode.OK, Login(s.Url).Status);
        var get = await api.SendAsync(HttpMethod.Get, "/api/me", null, r => r.Headers.Add("Origin", "https://evil.example"));
        // A GET is not blocked by a foreign Origin, so the guard covers requests that make
        // changes.
        Assert.Equal(HttpStatusCode.OK, get.Status);
    }

    [Fact]
    public async Task Admin_manages_users_and_their_relays()
    {
        await using var pair = await Pair.StartAsync();
        // Deconstructs the started pair into the server, an admin client, the chip and the other
        // parts the test uses.
        var (s, admin, relay, _, hello, _, chip, _) = pair;

        // Creates an operator linked to the one relay.
        var created = await admin.PostAsync("/api/users", new { login = "ops", password = "ops-pass-1", role = "operator", relays = new[] { chip } });
        var id = created.Json.GetProperty("id").GetInt64();
        var list = await admin.GetAsync("/api/users");
        var ops = list.Json.GetProperty("users").EnumerateArray().Single(u => u.GetProperty("login").GetString() == "ops");
        Assert.Equal(chip, ops.GetProperty("relays")[0].GetString());

        var operatorApi = await s.LoginAsync("ops", "ops-pass-1");
        // The operator sees exactly that device.
        Assert.Equal(chip, (await operatorApi.GetAsync("/api/devices")).Json.GetProperty("devices")[0].GetProperty("chipId").GetString());
        // Changing the password and clearing the relays ends the operator's current session.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/users/{id}", new { password = "ops-pass-2", relays = Array.Empty<string>() })).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await operatorApi.GetAsync("/api/me")).Status);
        operatorApi = await s.LoginAsync("ops", "ops-pass-2");
        // After logging in again the operator sees no devices.
        Assert.Equal(0, (await operatorApi.GetAsync("/api/devices")).Json.GetProperty("devices").GetArrayLength());

        // Promotes the user to admin, then claims a new device as that user.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/users/{id}", new { role = "admin" })).Status);
        var second = await s.LoginAsync("ops", "ops-pass-2");
        var own = Server.NewHello("button");
        await using var button = await s.JoinAsync(own);
        var ownChip = await second.ClaimAsync(own);
        // Removing the user signs them out.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"/api/users/{id}/remove")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await second.GetAsync("/api/me")).Status);
        // The device they claimed still exists and the admin can see it.
        Assert.NotNull(await admin.DeviceAsync(ownChip));
    }

    [Fact]
    public async Task User_management_is_401_signed_out_403_for_operators_and_keeps_the_rules()
    {
        await using var s = await Server.StartAsync(true);
        var admin = await s.LoginAsync();
        // Signed-out access to user management gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Api().GetAsync("/api/users")).Status);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/users", new { login = "ops", password = "ops-pass-1", role = "operator" })).Status);
        var ops = await s.LoginAsync("ops", "ops-pass-1");
        // An operator gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await ops.GetAsync("/api/users")).Status);
        // A login that differs only in letter case counts as a duplicate and gets 409.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsync("/api/users", new { login = "OPS", password = "ops-pass-1", role = "operator", relays = Array.Empty<string>() })).Status);
        // The owner role cannot be granted here.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/users", new { login = "x", password = "ops-pass-1", role = "owner", relays = Array.Empty<string>() })).Status);
        // Finds the admin's own row through the you flag.
        var me = (await admin.GetAsync("/api/users")).Json.GetProperty("users").EnumerateArray().Single(u => u.GetProperty("you").GetBoolean());
        // An admin cannot remove their own account.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/users/{me.GetProperty("id")}/remove")).Status);
        // An admin cannot demote their own account.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"/api/users/{me.GetProperty("id")}", new { role = "operator" })).Status);
    }
}
