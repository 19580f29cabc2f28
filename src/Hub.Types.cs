/*
 * Defines the two per-device records Hub works with. KnownDevice is what persists for a chip
 * between connections and maps field by field to DeviceState in Load and TakeDirty. Conn is one
 * authenticated socket with its live state, whose fields Hub changes under its lock and copies
 * into KnownDevice through Remember; Conn also serializes its own outgoing messages.
 */
using System.Net.WebSockets;
using System.Text;

namespace RelayHub;

/// <summary>Реестр кодов: кто плата по коду и ключу, сброс её привязки</summary>
public interface IDeviceRegistry
{
    Task<DeviceAuth?> AuthenticateAsync(string code, string key, bool isRelay);
    Task ResetAsync(string chipId);
}

/// <summary>Что стало с командой реле из кабинета</summary>
public enum CommandResult { Sent, Offline, Standalone }

/// <summary>Что стало с настройками из кабинета</summary>
public enum CfgResult { Unknown, Unchanged, Queued, Sent }

public sealed partial class Hub
{
    /// <summary>Что сервер помнит о чипе между подключениями: для кабинета и для файла</summary>
    private sealed class KnownDevice(string chipId, string code)
    {
        public string ChipId { get; } = chipId;
        public string Code = code;
        public bool IsRelay, IsStandalone;
        /// <summary>
        /// Ip starts as an empty string rather than null; the other strings start null.
        /// </summary>
        public string? Version, Ip = "", OtaStatus, LanIp, Cfg, PendingCfg, Network;
        public Battery? Battery;
        public DateTime LastSeen;
        /// <summary>
        /// Set by Hub whenever the record changes, and cleared only by TakeDirty when it takes the
        /// record for saving.
        /// </summary>
        public bool Dirty;
        public DateTime? OnlineSince, OfflineAt;
        /// <summary>Моменты переподключений</summary>
        public readonly Queue<DateTime> ReconnectMarks = new();
        /// <summary>Первое подключение с запуска сервера ещё не было</summary>
        public bool FirstSinceStart = true;
    }

    /// <summary>Одно WebSocket-соединение реле или кнопки</summary>
    private sealed class Conn(WebSocket ws, DeviceAuth auth, bool isStandalone, string ip)
    {
        /// <summary>
        /// A WebSocket allows only one send at a time, and sends to one device can come from
        /// several connections' handlers at once, so this semaphore queues them.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        /// <summary>
        /// The first ten hex characters of a new Guid; it identifies this connection for
        /// RequestOtaAsync and in the panel list.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N")[..10];
        public WebSocket Ws { get; } = ws;
        public string Code { get; } = auth.Code;
        public string ChipId { get; } = auth.ChipId;
        public bool IsRelay { get; } = auth.IsRelay;
        public bool IsStandalone { get; } = isStandalone;
        public string Ip { get; } = ip;
        public DateTime ConnectedAt { get; } = DateTime.UtcNow;
        public string Role => (IsRelay ? "реле" : "кнопка") + (IsStandalone ? " (Standalone)" : "");
        /// <summary>
        /// Network starts from the registry only for relays; a VER message replaces it with what
        /// the relay reports.
        /// </summary>
        public string? Version, Network = auth.IsRelay ? auth.Network : null, OtaStatus, LanIp, Cfg;
        public Battery? Battery;
        public bool? State;
        public string? Mode;
        public int? PulseSec;
        /// <summary>Отложенные настройки этому соединению уже отправлены</summary>
        public bool PendingSent;

        /// <summary>Отправка по одной за раз; закрытое или зависшее соединение отправку молча пропускает</summary>
        public async Task SendAsync(string text)
        {
            // Waiting here has no timeout or cancellation; each send that gets through is bounded
            // by its own 5 seconds.
            await _sendLock.WaitAsync();
            try
            {
                // A socket that is closing or closed makes the send return silently, with no error
                // for the caller.
                if (Ws.State != WebSocketState.Open) return;
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await Ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, cts.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException) { }
            finally { _sendLock.Release(); }
        }
    }
}
