/*
 * Counts failed key attempts per client IP and locks an address out after too many.
 * RegisterFailure counts within a fixed window and sets the lock time, IsLocked only reads it, and
 * RegisterSuccess drops the entry, clearing count and lock alike. All three share one lock because
 * the dictionary is not thread-safe.
 */
using System.Net;

namespace EvroNex.Server.Net;

/// <summary>
/// IP başına anahtar denemesi koruması: 10 dk pencerede 5 yanlış denemede 15 dk kilit.
/// </summary>
internal sealed class AuthGuard
{
    public const int MaxFailures = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);

    private readonly Dictionary<IPAddress, Entry> _entries = new();
    private readonly Lock _lock = new();

    public bool IsLocked(IPAddress ip, out TimeSpan remaining)
    {
        lock (_lock)
        {
            remaining = TimeSpan.Zero;
            if (!_entries.TryGetValue(ip, out Entry? entry))
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            if (entry.LockedUntil > now)
            {
                remaining = entry.LockedUntil - now;
                return true;
            }

            return false;
        }
    }

    /// <returns><c>true</c> when this failure just triggered a new lockout.</returns>
    public bool RegisterFailure(IPAddress ip)
    {
        lock (_lock)
        {
            DateTime now = DateTime.UtcNow;
            Cleanup(now);
            if (!_entries.TryGetValue(ip, out Entry? entry))
            {
                entry = new Entry { WindowStart = now };
                _entries[ip] = entry;
            }

            // The window is fixed from its first failure, not sliding: failures at 0:00 and 0:11
            // leave a count of 1.
            if (now - entry.WindowStart > Window)
            {
                entry.Failures = 0;
                entry.WindowStart = now;
            }

            entry.Failures++;
            // Failures at 0:00, 0:02, 0:04, 0:06 and 0:09 lock the address until 0:24. The count
            // then restarts, so five more failures during the lock extend it.
            if (entry.Failures >= MaxFailures)
            {
                entry.LockedUntil = now + LockTime;
                entry.Failures = 0;
                entry.WindowStart = now;
                return true;
            }

            return false;
        }
    }

    public void RegisterSuccess(IPAddress ip)
    {
        lock (_lock)
        {
            _entries.Remove(ip);
        }
    }

    private void Cleanup(DateTime now)
    {
        if (_entries.Count < 512)
        {
            return;
        }

        // Keys are copied with ToList because removing from a Dictionary during enumeration
        // throws. Pruning runs only at 512 or more entries.
        foreach (IPAddress key in _entries.Where(p => p.Value.LockedUntil < now && now - p.Value.WindowStart > Window).Select(p => p.Key).ToList())
        {
            _entries.Remove(key);
        }
    }

    private sealed class Entry
    {
        public int Failures;
        public DateTime WindowStart;
        public DateTime LockedUntil;
    }
}
