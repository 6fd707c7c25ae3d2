using System;
using System.Collections.Generic;

namespace PeldeBex.BountyBoard
{
    /// <summary>A token bucket per sender. A new sender starts with a full bucket.</summary>
    internal sealed class RateLimiter
    {
        private sealed class Bucket
        {
            public double Tokens;
            public double At;
        }

        private readonly int _burst;
        private readonly double _perSecond;
        private readonly Dictionary<long, Bucket> _buckets = new Dictionary<long, Bucket>();

        public RateLimiter(int burst, double perSecond)
        {
            _burst = burst;
            _perSecond = perSecond;
        }

        /// <summary>Takes one token from the sender's bucket; false when it is empty.</summary>
        public bool TryTake(long sender, double now)
        {
            Bucket b;
            if (!_buckets.TryGetValue(sender, out b))
            {
                b = new Bucket { Tokens = _burst, At = now };
                _buckets[sender] = b;
            }
            else
            {
                // A clock that runs backwards refills nothing.
                if (now > b.At) b.Tokens = Math.Min(_burst, b.Tokens + (now - b.At) * _perSecond);
                b.At = now;
            }
            if (b.Tokens < 1) return false;
            b.Tokens -= 1;
            return true;
        }
    }
}
