using System;
using System.Collections.Generic;

namespace PeldeBex.Rista
{
    // A token bucket per key. Each key pays separately, so one flooding player cannot stop the others.
    // Storage is bounded to MaxKeys; the clock is a parameter.
    internal sealed class RateLimiter
    {
        public const int MaxKeys = 256;
        private sealed class Bucket { public double Tokens; public double At; }

        private readonly double _capacity;
        private readonly double _perSecond;
        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

        public RateLimiter(double capacity, double perSecond)
        {
            // A take costs one token, so a capacity below 1 could never grant anything.
            if (capacity < 1) throw new ArgumentOutOfRangeException("capacity");
            if (perSecond <= 0) throw new ArgumentOutOfRangeException("perSecond");
            _capacity = capacity;
            _perSecond = perSecond;
        }

        public int Count { get { return _buckets.Count; } }

        public bool TryTake(long key, double now)
        {
            Bucket b;
            if (!_buckets.TryGetValue(key, out b))
            {
                // Pruning before the insert keeps the count at MaxKeys or below.
                if (_buckets.Count >= MaxKeys) Prune(now);
                // A new key starts full, so its first capacity requests pass at once.
                b = new Bucket { Tokens = _capacity, At = now };
                _buckets[key] = b;
            }
            // A zero or negative elapsed time adds nothing and leaves At unchanged. For example,
            // at capacity 5 and 2 per second, an empty bucket holds 3 tokens 1.5 s later.
            double elapsed = now - b.At;
            if (elapsed > 0) { b.Tokens = Math.Min(_capacity, b.Tokens + elapsed * _perSecond); b.At = now; }
            if (b.Tokens < 1) return false;
            b.Tokens -= 1;
            return true;
        }

        // Called when a peer is gone for good, so a long-running server does not keep one bucket per player
        // it has ever seen.
        public void Forget(long key) { _buckets.Remove(key); }

        // First the buckets that would be full again right now: they carry no information that an absent
        // entry does not, since recreating one is what would happen on their next use as well. If that frees
        // nothing, every bucket is dropped.
        private void Prune(double now)
        {
            var recovered = new List<long>();
            foreach (var kv in _buckets)
                if (kv.Value.Tokens + (now - kv.Value.At) * _perSecond >= _capacity) recovered.Add(kv.Key);
            foreach (long k in recovered) _buckets.Remove(k);
            if (_buckets.Count >= MaxKeys) _buckets.Clear();
        }
    }
}
