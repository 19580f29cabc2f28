/*
 * Runs the built server against a small SMTP server inside the test process to check mail end to
 * end. The nested Smtp class listens on a loopback port and switches to TLS on STARTTLS with a
 * self-signed certificate. It answers the first Busy MAIL commands with 451 and parses each DATA
 * body into Letters. The first test writes that certificate to a PEM file that the server process
 * trusts through SSL_CERT_FILE, then registers and confirms with the code read from the letter's
 * subject. The second test checks that partial SMTP settings turn sign-up off and that
 * MAIL_DAILY_LIMIT=1 lets only one letter out.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MimeKit;

namespace RelayHub.Tests;

/// <summary>Mail: SMTP delivery with retries, the daily limit, incomplete settings.</summary>
public class MailTests
{
    /// <summary>
    /// A mail server on this machine for the test: STARTTLS with a certificate the server process
    /// trusts through SSL_CERT_FILE, any login, and "451" to the first Busy letters.
    /// </summary>
    sealed class Smtp : IDisposable
    {
        /// <summary>
        /// Port 0 makes the system pick a free loopback port, which Port reads back once Start has
        /// run in the constructor.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public readonly X509Certificate2 Cert;
        public readonly List<MimeMessage> Letters = [];
        /// <summary>
        /// Counts the MAIL commands still to refuse and is shared by all connections; each MAIL
        /// decrements it atomically.
        /// </summary>
        public int Busy;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Smtp()
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
            // Marks the certificate as a CA, so the same self-signed certificate can be its own
            // issuer in the PEM file the server trusts.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The validity runs from a day before now to a day after. Exporting to PFX and loading
            // it back gives a certificate object that carries the private key the TLS handshake
            // needs as server.
            Cert = X509CertificateLoader.LoadPkcs12(req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)).Export(X509ContentType.Pfx), null);
            _listener.Start();
            // Each accepted client is served without awaiting, so a retry on a new connection can
            // run beside an earlier one; the loop has no exit of its own and runs until the
            // listener stops.
            _ = Task.Run(async () => { while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync()); });
        }

        async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            Stream stream = client.GetStream();
            var (reader, writer) = Open(stream);
            await writer.WriteLineAsync("220 test");
            while (await reader.ReadLineAsync() is { } line)
            {
                // Only the verb decides the reply; arguments such as addresses are ignored.
                var cmd = line.Split(' ')[0].ToUpperInvariant();
                if (cmd == "EHLO") await writer.WriteLineAsync(stream is SslStream ? "250-test\r\n250 AUTH PLAIN LOGIN" : "250-test\r\n250 STARTTLS");
                else if (cmd == "STARTTLS")
                {
                    await writer.WriteLineAsync("220 go");
                    var ssl = new SslStream(stream);
                    // After the handshake the reader and writer are rebuilt over the SslStream,
                    // because the old ones would keep reading raw bytes; the client then sends
                    // EHLO again.
                    await ssl.AuthenticateAsServerAsync(Cert);
                    (stream, (reader, writer)) = (ssl, Open(ssl));
                }
                else if (cmd == "AUTH") await writer.WriteLineAsync("235 ok");
                else if (cmd == "MAIL") await writer.WriteLineAsync(Interlocked.Decrement(ref Busy) >= 0 ? "451 busy" : "250 ok");
                else if (cmd == "DATA")
                {
                    await writer.WriteLineAsync("354 go");
                    var text = new System.Text.StringBuilder();
                    while (await reader.ReadLineAsync() is { } l && l != ".") text.Append(l).Append("\r\n");
                    // The lock is needed because connections are served on separate tasks while
                    // the test reads Letters.
                    lock (Letters) Letters.Add(MimeMessage.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text.ToString()))));
                    await writer.WriteLineAsync("250 ok");
                }
                else if (cmd == "QUIT") { await writer.WriteLineAsync("221 bye"); return; }
                else await writer.WriteLineAsync("250 ok");
            }
        }

        static (StreamReader, StreamWriter) Open(Stream s) => (new StreamReader(s), new StreamWriter(s) { AutoFlush = true, NewLine = "\r\n" });

        public void Dispose() => _listener.Stop();
    }

    [Fact]
    public async Task Codes_are_delivered_through_SMTP_with_STARTTLS_after_a_temporary_refusal()
    {
        // One temporary refusal makes the server retry, so the log must mention attempt 1 and a
        // letter must still arrive.
        using var smtp = new Smtp { Busy = 1 };
        var dir = Server.TempDir();
        File.WriteAllText(Path.Combine(dir, "ca.pem"), smtp.Cert.ExportCertificatePem());
        // The null value removes the Development setting that Server.StartAsync adds for the
        // cloud, so this run is not in Development.
        await using var s = await Server.StartAsync(false, new()
        {
            ["ASPNETCORE_ENVIRONMENT"] = null, ["SMTP_HOST"] = "localhost", ["SMTP_PORT"] = smtp.Port.ToString(),
            ["SMTP_USER"] = "mailer", ["SMTP_PASS"] = "secret", ["MAIL_FROM"] = "Telbetec <noreply@example.com>",
            ["MAIL_REPLY_TO"] = "help@example.com", ["SSL_CERT_FILE"] = Path.Combine(dir, "ca.pem"),
        }, dir);
        await s.WaitLogAsync("Почта: SMTP localhost");
        var api = s.Api();
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/register", new { email = "mail@example.com", password = "password-1" })).Status);
        // The wait is 20 s instead of the default 10 s to leave room for the delay before the
        // retry.
        await s.WaitLogAsync("Письмо с кодом отправлено: mail@example.com", 20000);
        Assert.Contains("попытка 1", s.Log);
        // Single requires exactly one letter: the refused attempt never reached DATA.
        var letter = smtp.Letters.Single();
        Assert.Equal("help@example.com", letter.ReplyTo.Mailboxes.Single().Address);
        // The code is the text after ": " in the subject, so this test depends on that subject
        // format.
        var code = letter.Subject!.Split(": ")[1];
        Assert.Equal(HttpStatusCode.OK, (await api.PostAsync("/api/auth/confirm", new { email = "mail@example.com", code })).Status);
    }

    [Fact]
    public async Task Incomplete_settings_turn_sign_up_off_and_the_daily_limit_stops_letters()
    {
        // A host and sender with no port or login form an incomplete setup. The server must log a
        // critical line and answer register with 503.
        await using (var broken = await Server.StartAsync(false, new() { ["SMTP_HOST"] = "localhost", ["MAIL_FROM"] = "noreply@example.com" }))
        {
            await broken.WaitLogAsync("crit: Http.*регистрация в кабинете выключена");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await broken.Api().PostAsync("/api/auth/register", new { email = "a@example.com", password = "password-1" })).Status);
        }
        // This server has no SMTP settings, so SignUpAsync reads the first code from the log. A
        // limit of 1 then refuses the second registration with 503.
        await using var s = await Server.StartAsync(false, new() { ["MAIL_DAILY_LIMIT"] = "1" });
        await s.SignUpAsync("first@example.com");
        var second = await s.Api().PostAsync("/api/auth/register", new { email = "second@example.com", password = "password-1" });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, second.Status);
        await s.WaitLogAsync("исчерпан суточный лимит писем");
    }
}
