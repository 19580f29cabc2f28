/*
 * Publishes firmware into a temporary data folder, starts a server on it, and checks how the OTA
 * routes, the download catalog and the firmware admin API serve it. Published writes the layout
 * the server reads: a firmware.bin of random bytes and a project.json with version and notes under
 * ota and the channel name. Two tests start one server as a catalog source and point a second
 * server at it through FIRMWARE_URL, then check what was copied.
 */
using System.Net;
using System.Text.Json;

namespace RelayHub.Tests;

/// <summary>OTA files, the cloud's catalog, and the self-hosted mirror and firmware routes.</summary>
public class FirmwareTests
{
    /// <summary>A data folder with a published firmware for one channel.</summary>
    static string Published(string channel, string version, int size, string? dir = null)
    {
        // Reuses dir when given, so a channel can be added to a folder that a running server
        // already serves.
        dir ??= Server.TempDir();
        var ch = Path.Combine(dir, "ota", channel);
        Directory.CreateDirectory(ch);
        // Random content lets a byte comparison prove that the file was really copied.
        File.WriteAllBytes(Path.Combine(ch, "firmware.bin"), RandomBytes(size));
        File.WriteAllText(Path.Combine(ch, "project.json"), JsonSerializer.Serialize(new { version, notes = "заметки " + version }));
        return dir;
    }

    static byte[] RandomBytes(int size) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);

    [Fact]
    public async Task Ota_files_are_served_without_cache_and_history_is_never_served()
    {
        var dir = Published("relay", "v60", 700);
        // history.json sits next to the firmware but must never be served, whatever letter case
        // the request uses.
        File.WriteAllText(Path.Combine(dir, "ota", "relay", "history.json"), "[]");
        await using var s = await Server.StartAsync(false, dir: dir);
        var bin = await s.Api().GetAsync("/ota/relay/firmware.bin");
        Assert.Equal(HttpStatusCode.OK, bin.Status);
        // no-cache makes clients revalidate before reuse, so a newly published binary gets
        // fetched.
        Assert.Equal("no-cache", bin.Msg.Headers.CacheControl!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().GetAsync("/ota/relay/history.json")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().GetAsync("/ota/relay/HISTORY.JSON")).Status);
    }

    [Fact]
    public async Task Catalog_lists_published_firmware_and_serves_only_the_published_version()
    {
        var dir = Published("relay-eth", "v61", 800);
        Directory.CreateDirectory(Path.Combine(dir, "dl", "v3"));
        File.WriteAllText(Path.Combine(dir, "dl", "v3", "a.deb"), "deb");
        File.WriteAllText(Path.Combine(dir, "dl", "install.sh"), "echo");
        // DOWNLOADS_DIR points the download routes at a folder holding a versioned subfolder and a
        // loose script.
        await using var s = await Server.StartAsync(false, new() { ["DOWNLOADS_DIR"] = Path.Combine(dir, "dl") }, dir);
        // Single proves the catalog lists only the published firmware, named channel-version.bin,
        // with its size in bytes.
        var entry = (await s.Api().GetAsync("/downloads/firmware.json")).Json.EnumerateArray().Single();
        Assert.Equal("relay-eth-v61.bin", entry.GetProperty("file").GetString());
        Assert.Equal(800, entry.GetProperty("size").GetInt64());
        var file = await s.Api().GetAsync("/downloads/firmware/relay-eth-v61.bin");
        Assert.Equal(HttpStatusCode.OK, file.Status);
        Assert.Equal("relay-eth-v61.bin", file.Msg.Content.Headers.ContentDisposition!.FileName);
        // Only the current version of a known channel resolves; an older version or an unknown
        // channel gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().GetAsync("/downloads/firmware/relay-eth-v60.bin")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().GetAsync("/downloads/firmware/lamp-v61.bin")).Status);
        // Files inside the versioned folder are marked immutable, while the loose script is served
        // no-cache as text/plain.
        Assert.Contains("immutable", (await s.Api().GetAsync("/downloads/v3/a.deb")).Msg.Headers.CacheControl!.ToString());
        var sh = await s.Api().GetAsync("/downloads/install.sh");
        Assert.Equal("no-cache", sh.Msg.Headers.CacheControl!.ToString());
        Assert.Equal("text/plain", sh.Msg.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task Mirror_fills_the_self_hosted_ota_folder_from_the_cloud_catalog()
    {
        var cloudDir = Published("relay", "v60", 900);
        await using var cloud = await Server.StartAsync(false, dir: cloudDir);
        await using var pair = await Pair.StartAsync(new() { ["FIRMWARE_URL"] = cloud.Url });
        // The pair's server mirrors from the cloud server's catalog, and this log line shows the
        // relay channel reached v60.
        await pair.S.WaitLogAsync("relay обновлена до v60");
        // The mirrored binary matches the published random bytes exactly, and latest on the relay
        // shows the mirrored version.
        Assert.Equal(File.ReadAllBytes(Path.Combine(cloudDir, "ota", "relay", "firmware.bin")),
            await (await pair.S.Api().GetAsync("/ota/relay/firmware.bin")).Msg.Content.ReadAsByteArrayAsync());
        Assert.Equal("v60", (await pair.Admin.DeviceAsync(pair.RelayId))!.Value.GetProperty("latest").GetString());
    }

    [Fact]
    public async Task Project_file_is_served_with_notes_size_and_no_cache()
    {
        var dir = Published("button", "v71", 300);
        // history.json holds notes for v71, and the served answer uses these instead of the notes
        // in project.json.
        File.WriteAllText(Path.Combine(dir, "ota", "button", "history.json"), "[{\"version\":\"v71\",\"notes\":\"из истории\"}]");
        await using var s = await Server.StartAsync(true, dir: dir);
        var res = await s.Api().GetAsync("/ota/button/project.json");
        Assert.Equal("no-cache", res.Msg.Headers.CacheControl!.ToString());
        Assert.Equal("v71", res.Json.GetProperty("version").GetString());
        Assert.Equal("из истории", res.Json.GetProperty("notes").GetString());
        // size is taken from the binary's length, and a channel with nothing published gives 404.
        Assert.Equal(300, res.Json.GetProperty("size").GetInt64());
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().GetAsync("/ota/relay/project.json")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().GetAsync("/ota/button/history.json")).Status);
        Assert.Equal(HttpStatusCode.OK, (await s.Api().GetAsync("/ota/button/firmware.bin")).Status);
    }

    [Fact]
    public async Task Admin_lists_firmware_and_a_check_brings_a_newly_published_one()
    {
        var cloudDir = Published("relay", "v60", 900);
        await using var cloud = await Server.StartAsync(false, dir: cloudDir);
        await using var s = await Server.StartAsync(true, new() { ["FIRMWARE_URL"] = cloud.Url });
        await s.WaitLogAsync("relay обновлена до v60");
        var admin = await s.LoginAsync();
        var list = (await admin.GetAsync("/api/firmware")).Json;
        Assert.Equal("v60", list.EnumerateArray().Single(f => f.GetProperty("channel").GetString() == "relay").GetProperty("version").GetString());

        // A button build is published on the cloud after the first mirror. The check route fetches
        // it, returns the updated list, and the binary is then served.
        Published("button", "v72", 400, cloudDir);
        var after = (await admin.PostAsync("/api/firmware/check")).Json;
        Assert.Equal("v72", after.EnumerateArray().Single(f => f.GetProperty("channel").GetString() == "button").GetProperty("version").GetString());
        Assert.Equal(HttpStatusCode.OK, (await s.Api().GetAsync("/ota/button/firmware.bin")).Status);
    }

    [Fact]
    public async Task Firmware_routes_are_for_admins_and_an_unreachable_source_only_warns()
    {
        await using var s = await Server.StartAsync(true);
        // With no FIRMWARE_URL set, the server still starts and only logs that the catalog is
        // unreachable.
        await s.WaitLogAsync("каталог http://127.0.0.1:1 недоступен");
        var admin = await s.LoginAsync();
        await admin.PostAsync("/api/users", new { login = "ops", password = "ops-pass-1", role = "operator", relays = Array.Empty<string>() });
        // Without a session the list gets 401, an operator's check gets 403, and an admin's check
        // gets 200 even while the source is down.
        Assert.Equal(HttpStatusCode.Unauthorized, (await s.Api().GetAsync("/api/firmware")).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await (await s.LoginAsync("ops", "ops-pass-1")).PostAsync("/api/firmware/check")).Status);
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/firmware/check")).Status);
    }
}
