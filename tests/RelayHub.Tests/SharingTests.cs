/*
 * Exercises cloud sharing over HTTP against a server process, where owners grant other accounts
 * access to their relays. OwnerAsync signs up an owner and claims relays from fresh factory codes.
 * InviteAsync posts an invite and takes the token from the logged link. The tests cover granting,
 * changing and leaving access, the refusal of invites to oneself, to foreign relays, with no
 * relays or repeated within a minute, and the info and accept steps of a link that only the
 * invited address can use once. They also cover registering through a link and expiry, which is
 * forced by writing straight to the server's database file.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;

namespace RelayHub.Tests;

/// <summary>Cloud sharing: owners invite people to relays; invite links.</summary>
public class SharingTests
{
    /// <summary>An owner with relays claimed from new factory codes.</summary>
    static async Task<(Api Owner, string[] Relays)> OwnerAsync(Server s, string email, params string[] chips)
    {
        // Signing up confirms the account with the code from the log, so the owner already holds a
        // session.
        var owner = await s.SignUpAsync(email);
        foreach (var chip in chips)
            await owner.PostAsync("/api/devices/claim", new { code = (await s.FactoryAsync("relay", chip)).Code, name = "Реле " + chip });
        // The chip ids double as relay ids in the staff, shared and leave routes.
        return (owner, chips);
    }

    static async Task<string> InviteAsync(Server s, Api owner, string email, params string[] relays)
    {
        // Every relay in relays must belong to the caller.
        var res = await owner.PostAsync("/api/staff/invite", new { email, relays });
        Assert.Equal(HttpStatusCode.OK, res.Status);
        // The token is the URL fragment after "/cabinet/invite/#" in the logged link; \S+ stops at
        // the first whitespace.
        return await s.WaitLogAsync("приглашение для " + Regex.Escape(email) + @" - \S+/cabinet/invite/#(\S+)");
    }

    [Fact]
    public async Task Owner_invites_lists_changes_a_persons_relays_and_drops_an_invite_and_a_user_leaves()
    {
        await using var s = await Server.StartAsync(false);
        var (owner, relays) = await OwnerAsync(s, "owner@example.com", "a0001", "a0002");
        var token = await InviteAsync(s, owner, "friend@example.com", "a0001");
        // Before acceptance the relay counts the pending invite under invited.
        Assert.Equal(1, (await owner.DeviceAsync("a0001"))!.Value.GetProperty("invited").GetInt32());
        var friend = s.Api();
        // Registering through the link creates the account and signs it in, since the same client
        // reads its devices below.
        Assert.Equal(HttpStatusCode.OK, (await friend.PostAsync("/api/invite/register", new { token, password = "password-1" })).Status);

        var staff = (await owner.GetAsync("/api/staff")).Json;
        var person = staff.GetProperty("people")[0];
        Assert.Equal("friend@example.com", person.GetProperty("email").GetString());
        // After registration the invite has turned into a grant, so sharedWith is 1.
        Assert.Equal(1, (await owner.DeviceAsync("a0001"))!.Value.GetProperty("sharedWith").GetInt32());
        // Posting the full relay list replaces the person's grants, so the friend then sees both
        // relays.
        await owner.PostAsync($"/api/staff/{person.GetProperty("id")}", new { relays });
        Assert.Equal(2, (await friend.GetAsync("/api/devices")).Json.GetProperty("shared").GetArrayLength());

        await InviteAsync(s, owner, "other@example.com", "a0002");
        var invite = (await owner.GetAsync("/api/staff")).Json.GetProperty("invites")[0].GetProperty("id");
        Assert.Equal(HttpStatusCode.OK, (await owner.PostAsync($"/api/staff/invites/{invite}/remove")).Status);
        // A second removal of the same invite gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsync($"/api/staff/invites/{invite}/remove")).Status);

        // Leaving drops only that relay; a0002 stays shared.
        Assert.Equal(HttpStatusCode.OK, (await friend.PostAsync("/api/shared/a0001/leave")).Status);
        var shared = (await friend.GetAsync("/api/devices")).Json.GetProperty("shared");
        Assert.Equal("a0002", shared.EnumerateArray().Single().GetProperty("chipId").GetString());
        // The owner has no grant on his own relay, so leaving it gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsync("/api/shared/a0002/leave")).Status);

        // Re-flashed and claimed by the friend: his old grant makes him no staff of his own.
        var (code, _) = await s.FactoryAsync("relay", "a0002", replace: true);
        // A replaced code lets the friend claim a0002 for himself.
        Assert.Equal(HttpStatusCode.OK, (await friend.PostAsync("/api/devices/claim", new { code })).Status);
        // After claiming it the friend has no staff of his own.
        Assert.Equal(0, (await friend.GetAsync("/api/staff")).Json.GetProperty("people").GetArrayLength());
    }

    [Fact]
    public async Task Invites_to_oneself_to_foreign_relays_or_again_within_a_minute_are_refused()
    {
        await using var s = await Server.StartAsync(false);
        var (owner, _) = await OwnerAsync(s, "owner@example.com", "a0003");
        await OwnerAsync(s, "stranger@example.com", "a0004");
        // The address is compared without case, so this is the owner inviting himself and it gives
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync("/api/staff/invite", new { email = "Owner@example.com", relays = new[] { "a0003" } })).Status);
        // A relay of another account gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.PostAsync("/api/staff/invite", new { email = "x@example.com", relays = new[] { "a0004" } })).Status);
        // An empty relay list gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.PostAsync("/api/staff/invite", new { email = "x@example.com", relays = Array.Empty<string>() })).Status);
        await InviteAsync(s, owner, "x@example.com", "a0003");
        // A second invite to the same address right after the first gives 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await owner.PostAsync("/api/staff/invite", new { email = "x@example.com", relays = new[] { "a0003" } })).Status);
        // The staff list needs a session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Api().GetAsync("/api/staff")).Status);
    }

    [Fact]
    public async Task Invite_link_tells_its_info_is_accepted_once_by_the_invited_address()
    {
        await using var s = await Server.StartAsync(false);
        var (owner, _) = await OwnerAsync(s, "owner@example.com", "a0005");
        var bob = await s.SignUpAsync("bob@example.com");
        var eve = await s.SignUpAsync("eve@example.com");
        var token = await InviteAsync(s, owner, "bob@example.com", "a0005");

        // The info route needs no session. It names the owner, says the address already has an
        // account and lists the relay names.
        var info = (await s.Api().PostAsync("/api/invite/info", new { token })).Json;
        Assert.Equal("owner@example.com", info.GetProperty("owner").GetString());
        Assert.True(info.GetProperty("registered").GetBoolean());
        Assert.Equal("Реле a0005", info.GetProperty("relays")[0].GetString());
        // An account other than the invited address gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await eve.PostAsync("/api/invite/accept", new { token })).Status);
        // Registering through the link for an address that already has an account gives 409.
        Assert.Equal(HttpStatusCode.Conflict, (await s.Api().PostAsync("/api/invite/register", new { token, password = "password-1" })).Status);
        // count is the number of relays granted.
        Assert.Equal(1, (await bob.PostAsync("/api/invite/accept", new { token })).Json.GetProperty("count").GetInt32());
        // The token works once; a second accept gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await bob.PostAsync("/api/invite/accept", new { token })).Status);
        Assert.Equal("a0005", (await bob.GetAsync("/api/devices")).Json.GetProperty("shared")[0].GetProperty("chipId").GetString());
    }

    [Fact]
    public async Task Invite_link_registers_a_new_account_and_expires()
    {
        await using var s = await Server.StartAsync(false);
        var (owner, _) = await OwnerAsync(s, "owner@example.com", "a0006");
        var token = await InviteAsync(s, owner, "carol@example.com", "a0006");
        var carol = s.Api();
        // A password that is too short gives 400 and leaves the token usable, so the next call
        // succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await carol.PostAsync("/api/invite/register", new { token, password = "short" })).Status);
        Assert.Equal(HttpStatusCode.OK, (await carol.PostAsync("/api/invite/register", new { token, password = "password-1" })).Status);
        Assert.Equal("carol@example.com", (await carol.GetAsync("/api/me")).Json.GetProperty("email").GetString());
        // Once used, the token gives 404 even to registration.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().PostAsync("/api/invite/register", new { token, password = "password-1" })).Status);

        var late = await InviteAsync(s, owner, "dave@example.com", "a0006");
        // Opens the server's SQLite file beside the running process and moves every invite's
        // expiry a minute into the past with one UPDATE.
        using (var db = new AppDb(new DbContextOptionsBuilder<AppDb>().UseSqlite($"Data Source={s.Dir}/relay.db").Options))
            db.Invites.ExecuteUpdate(x => x.SetProperty(i => i.ExpiresAt, DateTime.UtcNow.AddMinutes(-1)));
        // An expired invite's info gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().PostAsync("/api/invite/info", new { token = late })).Status);
    }
}
