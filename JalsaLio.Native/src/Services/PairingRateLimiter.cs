/*
 * Tracks invalid pairing attempts per address string in a concurrent dictionary. It turns the
 * failure count into a lockout deadline in Unix milliseconds, which IsLockedOut compares with the
 * clock. RegisterSuccess deletes the record. Each record is locked on its own, so different
 * addresses never contend.
 */
using System.Collections.Concurrent;

namespace JalsaLio.Native.Services;

/// <summary>
/// Escalating cooldown after repeated invalid pairing codes. Prevents online brute-force of the
/// short human pairing code at well below LAN line speed while keeping typo recovery quick.
/// A correct code always clears the counter, so legitimate phones are never affected once they
/// enter the right value.
/// </summary>
internal sealed class PairingRateLimiter
{
    private sealed class Record
    {
        public int Failures;
        /// <summary>
        /// Unix milliseconds; 0 means no lock has been set.
        /// </summary>
        public long LockedUntil;
    }

    // (failure count threshold, lockout duration ms). Highest crossed threshold applies.
    private static readonly (int Failures, long LockMs)[] Escalation =
    [
        (5, 30_000),
        (10, 300_000),
        (20, 900_000),
    ];

    private readonly ConcurrentDictionary<string, Record> _records = new(StringComparer.Ordinal);
    private readonly Func<long> _nowMs;

    public PairingRateLimiter()
        : this(() => DateTimeOffset.Now.ToUnixTimeMilliseconds())
    {
    }

    /// <summary>
    /// Takes the clock as a function, so time can be supplied from outside, for example as a fixed
    /// value.
    /// </summary>
    internal PairingRateLimiter(Func<long> nowMs)
    {
        _nowMs = nowMs;
    }

    public bool IsLockedOut(string address, out long remainingMs)
    {
        remainingMs = 0;
        // A blank or unknown address is never locked. Once a lock expires the record stays,
        // remainingMs can turn negative, and the count keeps growing until a success.
        if (string.IsNullOrWhiteSpace(address) || !_records.TryGetValue(address, out var record))
        {
            return false;
        }

        lock (record)
        {
            remainingMs = record.LockedUntil - _nowMs();
            return remainingMs > 0;
        }
    }

    public int GetFailureCount(string address)
    {
        if (string.IsNullOrWhiteSpace(address) || !_records.TryGetValue(address, out var record))
        {
            return 0;
        }

        lock (record)
        {
            return record.Failures;
        }
    }

    public void RegisterFailure(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return;
        }

        var record = _records.GetOrAdd(address, _ => new Record());
        lock (record)
        {
            record.Failures += 1;
            long lockMs = 0;
            // Applies the highest threshold reached. Failures 1–4 add no lock, 5–9 lock for 30 s,
            // 10–19 for 5 min, and 20 or more for 15 min. Each failure past a threshold locks
            // again from now.
            foreach (var (failures, ms) in Escalation)
            {
                if (record.Failures >= failures)
                {
                    lockMs = ms;
                }
            }

            if (lockMs > 0)
            {
                var until = _nowMs() + lockMs;
                // Max keeps a longer lock already in force, so a failure never shortens it. At 10
                // failures, a 300 s lock replaces a 30 s one.
                record.LockedUntil = Math.Max(record.LockedUntil, until);
            }
        }
    }

    public void RegisterSuccess(string address)
    {
        if (!string.IsNullOrWhiteSpace(address))
        {
            // Removing the record resets both the failure count and any active lock.
            _records.TryRemove(address, out _);
        }
    }
}
