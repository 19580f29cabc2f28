/*
 * Builds and sends sign-in code and access invitation letters. MailSettings.FromEnv reads the SMTP
 * variables once and yields either settings, an error text, or neither when none are set. The
 * settings feed SmtpSender, which builds each message with CodeMail or InviteMail and delivers it
 * over a fresh SMTP connection. LogMailSender needs no settings and only writes the code or link
 * to the log. Both senders implement one interface, so callers do not depend on which one is in
 * use.
 */
using System.Net;
using MimeKit;
using MimeKit.Utils;

namespace RelayHub;

/// <summary>отправка писем: коды входа и приглашения</summary>
public interface IMailSender
{
    Task SendCodeAsync(string email, string code, CancellationToken ct);
    Task SendInviteAsync(string email, InviteLetter invite, CancellationToken ct);
}

/// <summary>данные для письма-приглашения: кто приглашает, ссылка и названия реле</summary>
public sealed record InviteLetter(string Inviter, string Url, IReadOnlyList<string> Relays);

/// <summary>почта для Telbetec: читаем env один раз на старте и дальше никогда не читаем из него</summary>
public sealed record MailSettings(
    string Host, int Port, string User, string Pass,
    MailboxAddress From, MailboxAddress? ReplyTo)
{
    /// <returns>настройки и сообщение об ошибке; (null, null) - env SMTP_* вообще не задан (dev-режим)</returns>
    public static (MailSettings?, string?) FromEnv()
    {
        var host = Env("SMTP_HOST");
        var user = Env("SMTP_USER");
        var pass = Env("SMTP_PASS");
        var fromRaw = Env("MAIL_FROM");

        // All four unset means no mail server is configured, so there are no settings and no
        // error.
        if (host is null && user is null && pass is null && fromRaw is null) return (null, null);
        // A partial set is reported as an error rather than silently falling back to logging.
        if (host is null || user is null || pass is null || fromRaw is null)
            return (null, "заданы не все из SMTP_HOST, SMTP_USER, SMTP_PASS, MAIL_FROM");

        var port = 587;
        // Port defaults to 587 when unset; a set value must parse and lie in 1..65535, so
        // SMTP_PORT=0 or abc returns an error.
        if (Env("SMTP_PORT") is { } portRaw && (!int.TryParse(portRaw, out port) || port is <= 0 or >= 65536))
            return (null, $"SMTP_PORT={portRaw} - не номер порта");

        if (!MailboxAddress.TryParse(fromRaw, out var from))
            return (null, $"MAIL_FROM={fromRaw} - не адрес");

        MailboxAddress? replyTo = null;
        // Reply-To is optional; only a value that is present but unparsable fails.
        if (Env("MAIL_REPLY_TO") is { } replyRaw && !MailboxAddress.TryParse(replyRaw, out replyTo))
            return (null, $"MAIL_REPLY_TO={replyRaw} - не адрес");

        return (new MailSettings(host, port, user, pass, from, replyTo), null);
    }

    // процессные переменные читаем здесь и только здесь: дальше код читает MailSettings
    internal static string? Env(string name)
    {
        var v = Environment.GetEnvironmentVariable(name);
        // Unset or empty gives null; other values are trimmed, so " 465 " reads as 465, while a
        // whitespace-only value comes back as an empty string, not null.
        return v is { Length: > 0 } ? v.Trim() : null;
    }
}

/// <summary>вход по коду из почты</summary>
public static class CodeMail
{
    public static MimeMessage Build(MailboxAddress from, MailboxAddress? replyTo, string email, string code)
    {
        // The cast truncates, so a lifetime of 10.5 minutes shows as 10.
        var minutes = (int)Accounts.CodeLifetime.TotalMinutes;
        var msg = new MimeMessage();
        msg.From.Add(from);
        if (replyTo is not null) msg.ReplyTo.Add(replyTo);
        // Parse throws on an invalid recipient address instead of skipping it.
        msg.To.Add(MailboxAddress.Parse(email));
        msg.Subject = $"Код входа Telbetec: {code}";
        // The Message-Id is built on the sender's domain.
        msg.MessageId = MimeUtils.GenerateMessageId(from.Domain);
        // BodyBuilder with both bodies yields a text and HTML alternative, so mail clients show
        // whichever they support.
        msg.Body = new BodyBuilder
        {
            TextBody =
                $"Ваш код подтверждения Telbetec: {code}\n\n" +
                $"Код действует {minutes} минут.\n\n" +
                "Если вы не запрашивали код - просто проигнорируйте это письмо.\n",
            HtmlBody =
                "<!doctype html><html lang=\"ru\"><body style=\"font-family:Arial,sans-serif;color:#222\">" +
                $"<p>Ваш код подтверждения Telbetec:</p>" +
                $"<p style=\"font-size:28px;font-weight:bold;letter-spacing:4px\">{code}</p>" +
                $"<p>Код действует {minutes} минут.</p>" +
                "<p style=\"color:#777\">Если вы не запрашивали код - просто проигнорируйте это письмо.</p></body></html>"
        }.ToMessageBody();
        return msg;
    }
}

/// <summary>письмо-приглашение управлять группой реле</summary>
public static class InviteMail
{
    public static MimeMessage Build(MailboxAddress from, MailboxAddress? replyTo, string email, InviteLetter inv)
    {
        var days = (int)Staff.InviteLifetime.TotalDays;
        // Each relay name is wrapped in guillemets and joined, e.g. A and B become «A», «B»; an
        // empty list gives an empty string.
        var relays = string.Join(", ", inv.Relays.Select(r => $"«{r}»"));
        var msg = new MimeMessage();
        msg.From.Add(from);
        if (replyTo is not null) msg.ReplyTo.Add(replyTo);
        msg.To.Add(MailboxAddress.Parse(email));
        msg.Subject = $"{inv.Inviter} открывает вам доступ к реле Telbetec";
        msg.MessageId = MimeUtils.GenerateMessageId(from.Domain);
        // Inviter, relay list and URL are HTML-encoded for the HTML body only; the text body
        // carries them as they are.
        msg.Body = new BodyBuilder
        {
            TextBody =
                $"{inv.Inviter} приглашает вас управлять реле Telbetec: {relays}.\n\n" +
                "Чтобы принять приглашение, откройте ссылку:\n" +
                $"{inv.Url}\n\n" +
                "Ссылка действует " + days + " дней. Нет аккаунта Telbetec - создадите его по этой же ссылке.\n\n" +
                "Если вы не ждали этого письма - просто проигнорируйте его.\n",
            HtmlBody =
                "<!doctype html><html lang=\"ru\"><body style=\"font-family:Arial,sans-serif;color:#222\">" +
                $"<p>{H(inv.Inviter)} приглашает вас управлять реле Telbetec: {H(relays)}.</p>" +
                $"<p><a href=\"{H(inv.Url)}\" style=\"font-size:18px;font-weight:bold\">Принять приглашение</a></p>" +
                $"<p>Ссылка действует {days} дней. Нет аккаунта Telbetec - создадите его по этой же ссылке.</p>" +
                "<p style=\"color:#777\">Если вы не ждали этого письма - просто проигнорируйте его.</p></body></html>"
        }.ToMessageBody();
        return msg;
    }

    /// <summary>
    /// Encodes &amp;, &lt;, &gt;, and both quote characters, so a value fits element text as well
    /// as the quoted href attribute.
    /// </summary>
    internal static string H(string t) => WebUtility.HtmlEncode(t);
}

/// <summary>настоящая отправка через SMTP (MailKit)</summary>
public sealed class SmtpSender(MailSettings s) : IMailSender
{
    /// <summary>
    /// Every send opens, authenticates and closes its own connection; nothing is kept between
    /// calls.
    /// </summary>
    public Task SendCodeAsync(string email, string code, CancellationToken ct)
        => SendAsync(CodeMail.Build(s.From, s.ReplyTo, email, code), ct);

    public Task SendInviteAsync(string email, InviteLetter invite, CancellationToken ct)
        => SendAsync(InviteMail.Build(s.From, s.ReplyTo, email, invite), ct);

    private async Task SendAsync(MimeKit.MimeMessage msg, CancellationToken ct)
    {
        // The using statement disposes the client even when connecting, authenticating or sending
        // throws.
        using var client = new MailKit.Net.Smtp.SmtpClient();
        // Timeout is in milliseconds, so this allows 15 seconds per operation.
        client.Timeout = 15_000;
        client.CheckCertificateRevocation = false;
        // 465 - неявный TLS сразу, остальные - STARTTLS
        await client.ConnectAsync(s.Host, s.Port,
            s.Port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect
                          : MailKit.Security.SecureSocketOptions.StartTls, ct);
        await client.AuthenticateAsync(s.User, s.Pass, ct);
        await client.SendAsync(msg, ct);
        // Passing true sends QUIT before closing the connection.
        await client.DisconnectAsync(true, ct);
    }
}

/// <summary>разработка без SMTP: пишет в лог то, что ушло бы в почту</summary>
public sealed class LogMailSender : IMailSender
{
    private readonly Microsoft.Extensions.Logging.ILogger _log;

    /// <summary>
    /// All output goes under the log category Mail.
    /// </summary>
    public LogMailSender(Microsoft.Extensions.Logging.ILoggerFactory lf) =>
        _log = lf.CreateLogger("Mail");

    public Task SendCodeAsync(string email, string code, CancellationToken ct)
    {
        // The code itself lands in the log at warning level; the token is not observed and the
        // returned task is already complete.
        _log.LogWarning("Почта (разработка, без SMTP): код для {Email} - {Code}", email, code);
        return Task.CompletedTask;
    }

    public Task SendInviteAsync(string email, InviteLetter invite, CancellationToken ct)
    {
        _log.LogWarning("Почта (разработка, без SMTP): приглашение для {Email} - {Url}", email, invite.Url);
        return Task.CompletedTask;
    }
}
