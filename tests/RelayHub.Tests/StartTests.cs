/*
 * Runs the built server as a separate process through the Server helpers and checks how it starts:
 * settings read from a config file with environment variables taking priority, HTTPS from a PFX
 * certificate, migration and purge of expired sessions before the first request, the
 * admin-password command, the first admin from ADMIN_PASSWORD, the daily file log, and a build
 * made with SelfHosted=true. Each test gets a fresh data directory from Server.TempDir. Some tests
 * also open the SQLite file relay.db directly through AppDb, to seed rows before start or to
 * inspect state the HTTP API does not show.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;

namespace RelayHub.Tests;

/// <summary>Start, settings, the admin-password command, the first admin, the file log, editions.</summary>
public class StartTests
{
    /// <summary>
    /// Opens a separate EF Core context on the server's SQLite file, used to seed rows before the
    /// server starts and to inspect them afterwards.
    /// </summary>
    static AppDb Db(string path) => new(new DbContextOptionsBuilder<AppDb>().UseSqlite("Data Source=" + path).Options);

    [Fact]
    public async Task Config_file_settings_https_then_migrate_purge_and_load_before_the_first_request()
    {
        var dir = Server.TempDir();
        // The plain port is also passed to StartAsync, but the HTTPS port reaches the server only
        // through the config file.
        int port = Server.FreePort(), https = Server.FreePort();
        // Self-signed certificate valid from yesterday to tomorrow, exported as PFX for the server
        // to load through CERT_PATH.
        using (var key = RSA.Create(2048))
        using (var cert = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                   .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
            File.WriteAllBytes(Path.Combine(dir, "cert.pfx"), cert.Export(X509ContentType.Pfx));
        // An earlier run left an expired session and a stored device.
        using (var db = Db(Path.Combine(dir, "relay.db")))
        {
            // Creates the schema so seed rows can be written before the server has ever run on
            // this directory.
            db.Database.Migrate();
            var u = new User { Email = "old@example.com", Role = "", CreatedAt = DateTime.UtcNow };
            db.Users.Add(u);
            // Saved first so the user's generated Id exists before the session refers to it.
            db.SaveChanges();
            // Expired ten days ago, so the startup purge must remove it; the empty Sessions check
            // below depends on this row.
            db.Sessions.Add(new Session { Id = "x", UserId = u.Id, CreatedAt = DateTime.UtcNow.AddDays(-40), ExpiresAt = DateTime.UtcNow.AddDays(-10) });
            // The chip id c0ffee must later show up in /stats, which shows that stored devices are
            // loaded at start.
            db.Devices.Add(new Device { ChipId = "c0ffee", Code = Factory.NewCode(), IsRelay = true, LastSeen = DateTime.UtcNow });
            db.SaveChanges();
        }
        var conf = Path.Combine(dir, "server.conf");
        // The quotes around CERT_PATH must be accepted for the HTTPS check to pass; STATS_PASSWORD
        // is set here so the environment can override it.
        File.WriteAllLines(conf, ["# settings", $"DATA_DIR={dir}", $"PORT={port}", $"HTTPS_PORT={https}",
            $"CERT_PATH=\"{dir}/cert.pfx\"", "STATS_USER=from-file", "STATS_PASSWORD=from-file"]);

        // DATA_DIR and PORT are given as null so those settings come from the file, while
        // STATS_PASSWORD from-env competes with the file's value; --config names the file.
        await using var s = await Server.StartAsync(false, new() { ["DATA_DIR"] = null, ["PORT"] = null, ["STATS_PASSWORD"] = "from-env" },
            dir, port: port, args: ["--config", conf]);

        // The environment wins over the file.
        var stats = await s.Api().SendAsync(HttpMethod.Get, "/stats", null, Server.BasicAuth("from-file", "from-env"));
        // The request succeeds only with the file's user and the environment's password, so the
        // environment value replaced the file value.
        Assert.Equal(HttpStatusCode.OK, stats.Status);
        Assert.Contains("c0ffee", stats.Text);
        // Checked after a request has been served, so the purge must already have run by then.
        using (var db = Db(Path.Combine(dir, "relay.db"))) Assert.Empty(db.Sessions);
        // Accepts any certificate, because the server's certificate is self-signed.
        using var tls = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        // A response on the HTTPS port from the file shows that the certificate path was read and
        // loaded.
        Assert.Equal(HttpStatusCode.OK, (await tls.GetAsync($"https://127.0.0.1:{https}/health")).StatusCode);
    }

    [Fact]
    public async Task Admin_password_command_creates_the_admin_who_logs_in()
    {
        var dir = Server.TempDir();
        // The file ends in a newline that must not become part of the password, since the login
        // below uses first-pass without it.
        File.WriteAllText(Path.Combine(dir, "pw"), "first-pass\n");
        // No --login is given, and the account created is the one that logs in as admin below.
        var (code, output) = await Server.CliAsync(dir, null, "--password-file", Path.Combine(dir, "pw"));
        Assert.Equal(0, code);
        Assert.Contains("создан", output);
        // ADMIN_PASSWORD is cleared so the only admin is the one the command made.
        await using var s = await Server.StartAsync(true, new() { ["ADMIN_PASSWORD"] = null }, dir);
        var me = await (await s.LoginAsync("admin", "first-pass")).GetAsync("/api/me");
        Assert.Equal("admin", me.Json.GetProperty("role").GetString());
    }

    [Fact]
    public async Task Admin_password_command_refuses_bad_input_and_a_new_password_ends_sessions()
    {
        var dir = Server.TempDir();
        // Exit code 2 marks rejected input here: a login containing a space, a password that is
        // too short, and a password file that does not exist.
        Assert.Equal(2, (await Server.CliAsync(dir, "long-enough", "--login", "bad login")).Code);
        Assert.Equal(2, (await Server.CliAsync(dir, "short\n")).Code);
        Assert.Equal(2, (await Server.CliAsync(dir, null, "--password-file", Path.Combine(dir, "missing"))).Code);
        // Created as Ops but later logged in and changed as ops, so the login matches regardless
        // of case.
        Assert.Equal(0, (await Server.CliAsync(dir, "ops-pass-1\n", "--login", "Ops")).Code);

        // The hidden prompt needs a terminal: script(1) gives the command one.
        var psi = new ProcessStartInfo("script", ["-qec", $"dotnet {Server.Dll} admin-password", "/dev/null"])
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The spawned command runs in self-hosted mode against this test's data directory.
        psi.Environment["SELFHOSTED"] = "1";
        psi.Environment["DATA_DIR"] = dir;
        using (var prompt = Process.Start(psi)!)
        {
            async Task Type(string ask, string text)
            {
                // Reads output one char at a time until the prompt text appears, so each answer is
                // written only after the command asks for it.
                for (var seen = ""; !seen.Contains(ask);) seen += (char)prompt.StandardOutput.Read();
                // A carriage return ends the line on the terminal that script provides.
                await prompt.StandardInput.WriteAsync(text + "\r");
                await prompt.StandardInput.FlushAsync();
            }
            await Type("пароль", "typed-pass-1");
            // The confirmation differs from the first entry, and the command must exit with 2.
            await Type("Ещё раз", "typed-pass-2");
            await prompt.WaitForExitAsync();
            Assert.Equal(2, prompt.ExitCode);
        }

        await using var s = await Server.StartAsync(true, new() { ["ADMIN_PASSWORD"] = null }, dir);
        // This session is kept so the test can see that it ends when the password changes.
        var ops = await s.LoginAsync("ops", "ops-pass-1");
        var (code, output) = await Server.CliAsync(dir, "ops-pass-2\n", "--login", "ops");
        Assert.Equal(0, code);
        Assert.Contains("изменён", output);
        // The old session now gets 401, so changing the password ended it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await ops.GetAsync("/api/me")).Status);
        await s.LoginAsync("ops", "ops-pass-2");
    }

    [Fact]
    public async Task First_admin_comes_from_ADMIN_PASSWORD_and_a_bad_one_is_logged()
    {
        // The default start lets the default admin login reach /api/me.
        await using (var s = await Server.StartAsync(true))
            Assert.Equal(HttpStatusCode.OK, (await (await s.LoginAsync()).GetAsync("/api/me")).Status);

        // A too-short ADMIN_PASSWORD is reported in the log while the server keeps running, and
        // that password does not log in.
        await using var bad = await Server.StartAsync(true, new() { ["ADMIN_PASSWORD"] = "short" });
        await bad.WaitLogAsync("ADMIN_PASSWORD: Пароль");
        var login = await bad.Api().PostAsync("/api/auth/login", new { email = "admin", password = "short" });
        Assert.Equal(HttpStatusCode.Unauthorized, login.Status);
    }

    [Fact]
    public async Task Self_hosted_server_with_DATA_DIR_writes_its_log_to_files()
    {
        await using var s = await Server.StartAsync(true);
        await s.LoginAsync();
        // Connecting a relay board makes the server log a connection line.
        await using var relay = await s.BoardAsync($"HELLO:relay:{Factory.NewCode()}:{Factory.NewKey()}");
        await s.WaitLogAsync("подключение: реле");
        // The log file name uses the local date, so the path is built with DateTime.Now.
        var file = Path.Combine(s.Dir, "logs", $"relay-{DateTime.Now:yyyy-MM-dd}.log");
        var text = File.ReadAllText(file);
        // The file must hold the startup line, the relay connection and the admin login.
        Assert.Contains("Свой сервер", text);
        Assert.Contains("подключение: реле", text);
        Assert.Contains("вход admin", text);
    }

    [Fact] // issue: editions
    public async Task Build_with_SelfHosted_true_is_self_hosted_without_the_variable()
    {
        // Walks up from the test output folder until it reaches the folder that holds
        // src/RelayHub.csproj.
        var src = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(src, "src", "RelayHub.csproj"))) src = Path.GetDirectoryName(src)!;
        var copy = Server.TempDir();
        // Copies the sources without bin and obj, so the copy builds from scratch and leaves the
        // main build output alone.
        foreach (var f in Directory.GetFiles(Path.Combine(src, "src"), "*", SearchOption.AllDirectories)
                     .Where(f => !f.Contains("/bin/") && !f.Contains("/obj/")))
        {
            var to = Path.Combine(copy, Path.GetRelativePath(Path.Combine(src, "src"), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        using (var build = Process.Start("dotnet", ["build", copy, "-p:SelfHosted=true", "-o", Path.Combine(copy, "out"), "-v", "q"]))
        {
            await build.WaitForExitAsync();
            Assert.Equal(0, build.ExitCode);
        }
        // The false argument is used so that self-hosted mode has to come from the build property.
        await using var s = await Server.StartAsync(false, new() { ["ADMIN_PASSWORD"] = Server.AdminPassword }, dll: Path.Combine(copy, "out", "RelayHub.dll"));
        var line = await s.WaitLogAsync("Свой сервер .*");
        // The startup line must not name SELFHOSTED=1 as the reason for self-hosted mode.
        Assert.DoesNotContain("SELFHOSTED=1", line);
        // Registration returns 404 in this build.
        Assert.Equal(HttpStatusCode.NotFound, (await s.Api().PostAsync("/api/auth/register", new { email = "a@example.com", password = "password-1" })).Status);
    }
}
