using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RelayHub.Tests;

/// <summary>The built server as a process: its own port, data folder and settings.</summary>
public sealed class Server : IAsyncDisposable
{
    public const string StatsPassword = "stats-secret";
    public const string AdminPassword = "admin-secret";
    // Every setting the server reads is cleared first, so nothing leaks in from the runner.
    static readonly string[] Settings = ["SELFHOSTED", "DATA_DIR", "DB_PATH", "OTA_DIR", "PORT", "HTTPS_PORT",
        "CERT_PATH", "CERT_PASSWORD", "TELBETEC_CONFIG", "ADMIN_PASSWORD", "STATS_USER", "STATS_PASSWORD",
        "SMTP_HOST", "SMTP_PORT", "SMTP_USER", "SMTP_PASS", "MAIL_FROM", "MAIL_REPLY_TO", "MAIL_DAILY_LIMIT",
        "CABINET_DIR", "DOWNLOADS_DIR", "FIRMWARE_URL", "PUBLIC_URL", "ASPNETCORE_ENVIRONMENT",
        "ASPNETCORE_URLS", "ASPNETCORE_HTTP_PORTS", "ASPNETCORE_HTTPS_PORTS"];
    public static readonly string Dll = Path.Combine(AppContext.BaseDirectory, "RelayHub.dll");

    readonly Process _p;
    readonly StringBuilder _log = new();
    public string Dir { get; }
    public int Port { get; }
    public string Url => "http://127.0.0.1:" + Port;
    public string Log { get { lock (_log) return _log.ToString(); } }

    Server(Process p, string dir, int port) { _p = p; Dir = dir; Port = port; }

    public static string TempDir() => Directory.CreateTempSubdirectory("relayhub-").FullName;

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    /// <summary>
    /// Cloud: Development (codes in the log) and STATS_PASSWORD. Self-hosted: SELFHOSTED=1, the first
    /// admin from ADMIN_PASSWORD, and a firmware source on this machine that answers nothing.
    /// A null value in env removes that setting.
    /// </summary>
    public static async Task<Server> StartAsync(bool selfHosted, Dictionary<string, string?>? env = null,
        string? dir = null, string dll = "", int port = 0, params string[] args)
    {
        dir ??= TempDir();
        port = port > 0 ? port : FreePort();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
        psi.ArgumentList.Add(dll.Length > 0 ? dll : Dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var key in Settings) psi.Environment.Remove(key);
        var all = new Dictionary<string, string?> { ["DATA_DIR"] = dir, ["PORT"] = port.ToString() };
        if (selfHosted)
        {
            all["SELFHOSTED"] = "1";
            all["ADMIN_PASSWORD"] = AdminPassword;
            all["FIRMWARE_URL"] = "http://127.0.0.1:1";
        }
        else
        {
            all["ASPNETCORE_ENVIRONMENT"] = "Development";
            all["STATS_PASSWORD"] = StatsPassword;
        }
        foreach (var (k, v) in env ?? []) all[k] = v;
        foreach (var (k, v) in all) if (v != null) psi.Environment[k] = v;

        var s = new Server(Process.Start(psi)!, dir, port);
        s._p.OutputDataReceived += (_, e) => { lock (s._log) s._log.AppendLine(e.Data); };
        s._p.ErrorDataReceived += (_, e) => { lock (s._log) s._log.AppendLine(e.Data); };
        s._p.BeginOutputReadLine();
        s._p.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 300; i++)
        {
            if (s._p.HasExited) throw new Exception("сервер не запустился:\n" + s.Log);
            try { await http.GetAsync(s.Url + "/health"); return s; }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        throw new TimeoutException(s.Log);
    }

    /// <summary>Waits for a log line matching the pattern and returns its first group (or the match).</summary>
    public async Task<string> WaitLogAsync(string pattern, int ms = 10000)
    {
        for (var t = 0; t < ms; t += 50)
        {
            var m = Regex.Matches(Log, pattern).LastOrDefault();
            if (m != null) return m.Groups.Count > 1 ? m.Groups[1].Value : m.Value;
            await Task.Delay(50);
        }
        throw new TimeoutException($"нет «{pattern}» в журнале:\n{Log}");
    }

    /// <summary>SIGTERM, as a service manager stops it: the host shuts down in order.</summary>
    public async Task StopAsync()
    {
        if (_p.HasExited) return;
        Process.Start("kill", ["-TERM", _p.Id.ToString()])!.WaitForExit();
        await _p.WaitForExitAsync(new CancellationTokenSource(20000).Token);
    }

    public async ValueTask DisposeAsync()
    {
        if (!_p.HasExited) { _p.Kill(true); await _p.WaitForExitAsync(); }
        _p.Dispose();
    }

    /// <summary>The admin-password command with DB_PATH in this folder; returns exit code and output.</summary>
    public static async Task<(int Code, string Output)> CliAsync(string dir, string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        psi.ArgumentList.Add(Dll);
        psi.ArgumentList.Add("admin-password");
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var key in Settings) psi.Environment.Remove(key);
        psi.Environment["SELFHOSTED"] = "1";
        psi.Environment["DATA_DIR"] = dir;
        using var p = Process.Start(psi)!;
        if (stdin != null) await p.StandardInput.WriteAsync(stdin);
        p.StandardInput.Close();
        var output = await p.StandardOutput.ReadToEndAsync() + await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode, output);
    }

    public Api Api() => new(this);

    /// <summary>
    /// A relay or button on /ws that has sent its hello (none when null). A refused connection is
    /// returned closed, with the answer's status in Ws.HttpStatusCode.
    /// </summary>
    public async Task<Board> BoardAsync(string? hello, string? forwardedFor = null)
    {
        var d = new Board();
        d.Ws.Options.CollectHttpResponseDetails = true;
        if (forwardedFor != null) d.Ws.Options.SetRequestHeader("X-Forwarded-For", forwardedFor);
        try { await d.Ws.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/ws"), default); }
        catch (WebSocketException) { return d; }
        if (hello != null) await d.SendAsync(hello);
        return d;
    }

    /// <summary>A device whose hello the hub has taken: its connection is in the log.</summary>
    public async Task<Board> JoinAsync(string hello)
    {
        var d = await BoardAsync(hello);
        await WaitLogAsync(Regex.Escape($"[{Factory.Short(CodeOf(hello))}] подключение"));
        return d;
    }

    /// <summary>Self-hosted: a new device that registers itself at its first hello.</summary>
    public static string NewHello(string role) => $"HELLO:{role}:{Factory.NewCode()}:{Factory.NewKey()}";

    /// <summary>The code inside a hello.</summary>
    public static string CodeOf(string hello) => hello.Split(':')[2];

    /// <summary>Cloud: a new code and key from the factory route.</summary>
    public async Task<(string Code, string Key)> FactoryAsync(string kind, string chip, bool replace = false)
    {
        var r = await Api().SendAsync(HttpMethod.Post, "/api/factory/codes", new { kind, chipId = chip, mac = "", replace }, BasicAuth());
        Assert.Equal(HttpStatusCode.OK, r.Status);
        return (r.Json.GetProperty("code").GetString()!, r.Json.GetProperty("key").GetString()!);
    }

    public static Action<HttpRequestMessage> BasicAuth(string user = "admin", string pass = StatsPassword) =>
        req => req.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)));

    /// <summary>Cloud: register, read the code from the log sender's line, confirm.</summary>
    public async Task<Api> SignUpAsync(string email, string password = "password-1")
    {
        var api = Api();
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/register", new { email, password })).Status);
        var code = await WaitLogAsync("код для " + Regex.Escape(email) + @" - (\d{6})");
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/confirm", new { email, code })).Status);
        return api;
    }

    /// <summary>Self-hosted: signed in as a user with this login and password.</summary>
    public async Task<Api> LoginAsync(string login = "admin", string password = AdminPassword)
    {
        var api = Api();
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/login", new { email = login, password })).Status);
        return api;
    }

    /// <summary>Polls until the condition holds (the server handles device messages on its own time).</summary>
    public static async Task Until(Func<Task<bool>> ok, int ms = 10000)
    {
        for (var t = 0; t < ms; t += 50)
        {
            if (await ok()) return;
            await Task.Delay(50);
        }
        Assert.Fail("условие не выполнилось за " + ms + " мс");
    }
}

public sealed record Res(HttpStatusCode Status, string Text, HttpResponseMessage Msg)
{
    public JsonElement Json => JsonDocument.Parse(Text).RootElement;
}

/// <summary>A cabinet client: keeps the session cookie itself (cloud cookies are Secure).</summary>
public sealed class Api(Server s)
{
    static readonly HttpClient Http = new(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false });
    public string? Cookie;

    public async Task<Res> SendAsync(HttpMethod method, string path, object? body = null, Action<HttpRequestMessage>? tune = null)
    {
        var req = new HttpRequestMessage(method, s.Url + path);
        if (body != null) req.Content = JsonContent.Create(body);
        if (Cookie != null) req.Headers.Add("Cookie", Cookie);
        tune?.Invoke(req);
        var res = await Http.SendAsync(req);
        if (res.Headers.TryGetValues("Set-Cookie", out var set))
            foreach (var c in set.Where(c => c.StartsWith(Accounts.CookieName + "="))) Cookie = c.Split(';')[0];
        return new Res(res.StatusCode, await res.Content.ReadAsStringAsync(), res);
    }

    public Task<Res> PostAsync(string path, object? body = null) => SendAsync(HttpMethod.Post, path, body);
    public Task<Res> GetAsync(string path) => SendAsync(HttpMethod.Get, path);

    /// <summary>Claims a device by the code in its hello; returns its chip id.</summary>
    public async Task<string> ClaimAsync(string hello)
    {
        var r = await PostAsync("/api/devices/claim", new { code = Server.CodeOf(hello) });
        Assert.Equal(HttpStatusCode.OK, r.Status);
        return r.Json.GetProperty("chipId").GetString()!;
    }

    /// <summary>The cabinet's entry for one chip in /api/devices.</summary>
    public async Task<JsonElement?> DeviceAsync(string chipId)
    {
        foreach (var d in (await GetAsync("/api/devices")).Json.GetProperty("devices").EnumerateArray())
            if (d.GetProperty("chipId").GetString() == chipId) return d;
        return null;
    }
}

public sealed class Board : IAsyncDisposable
{
    public readonly ClientWebSocket Ws = new();

    public Task SendAsync(string text) => Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);

    /// <summary>The next text message, or null when the server closed the socket.</summary>
    public async Task<string?> ReceiveAsync(int ms = 10000)
    {
        var buf = new byte[1024];
        using var cts = new CancellationTokenSource(ms);
        var r = await Ws.ReceiveAsync(buf, cts.Token);
        return r.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buf, 0, r.Count);
    }

    /// <summary>Skips messages until one starts with the prefix.</summary>
    public async Task<string> ExpectAsync(string prefix)
    {
        while (true)
        {
            var m = await ReceiveAsync();
            Assert.NotNull(m);
            if (m!.StartsWith(prefix)) return m;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { if (Ws.State == WebSocketState.Open) await Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(2000).Token); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        Ws.Dispose();
    }
}

/// <summary>Self-hosted: the admin signed in, with a relay and a button connected and claimed.</summary>
public sealed record Pair(Server S, Api Admin, Board Relay, Board Button, string RelayHello, string ButtonHello,
    string RelayId, string ButtonId) : IAsyncDisposable
{
    public static async Task<Pair> StartAsync(Dictionary<string, string?>? env = null, string? dir = null)
    {
        var s = await Server.StartAsync(true, env, dir);
        var admin = await s.LoginAsync();
        var (relayHello, buttonHello) = (Server.NewHello("relay"), Server.NewHello("button"));
        var relay = await s.JoinAsync(relayHello);
        var button = await s.JoinAsync(buttonHello);
        return new(s, admin, relay, button, relayHello, buttonHello, await admin.ClaimAsync(relayHello), await admin.ClaimAsync(buttonHello));
    }

    public async ValueTask DisposeAsync()
    {
        await Relay.DisposeAsync();
        await Button.DisposeAsync();
        await S.DisposeAsync();
    }
}
