/*
 * Caps each client address at 10 concurrent connections and 30 accepted attempts per 10-minute
 * window, all under one lock. Every successful TryAcquire must be paired with exactly one Release
 * for the same address, and idle entries are dropped at most once a minute.
 */
namespace RelayHub;

/// <summary>ограничение на адрес: не больше 10 активных соединений и 30 попыток за 10 минут</summary>
public sealed class IpLimiter
{
    private const int MaxActivePerIp = 10;
    private const int MaxAttemptsPerWindow = 30;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private sealed class Entry
    {
        public DateTime WindowStart;
        public int Attempts;
        public int Active;
    }

    private readonly Dictionary<string, Entry> _entries = new();
    private readonly Lock _sync = new();
    private DateTime _lastPurge = DateTime.UtcNow;

    public bool TryAcquire(string ip)
    {
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            PurgeStale(now);
            if (!_entries.TryGetValue(ip, out var e))
            {
                e = new Entry { WindowStart = now };
                _entries[ip] = e;
            }
            // The window is fixed, not sliding: the first attempt after 10 minutes restarts the
            // count at zero.
            if (now - e.WindowStart > Window)
            {
                e.WindowStart = now;
                e.Attempts = 0;
            }
            // A refused call changes nothing, so rejected attempts never count toward the 30.
            if (e.Active >= MaxActivePerIp || e.Attempts >= MaxAttemptsPerWindow) return false;
            e.Attempts++;
            e.Active++;
            return true;
        }
    }

    public void Release(string ip)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(ip, out var e)) e.Active--;
        }
    }

    private void PurgeStale(DateTime now)
    {
        if (now - _lastPurge < TimeSpan.FromMinutes(1)) return;
        _lastPurge = now;
        // Copied to an array so entries can be removed while iterating.
        foreach (var (ip, e) in _entries.ToArray())
            if (e.Active <= 0 && now - e.WindowStart > Window) _entries.Remove(ip);
    }
}
