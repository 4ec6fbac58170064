using System;

namespace ZalraRia.Wildblood.Integration
{
    // A once-per-interval latch.

    // The first Due call is due; each later one is due once an interval has passed since
    // the last call that was.
    public sealed class RefreshInterval
    {
        private readonly float seconds;
        private float next;
        private bool armed;

        public RefreshInterval(float seconds)
        {
            // The negated test also rejects NaN, which fails every comparison.
            if (!(seconds > 0f) || float.IsInfinity(seconds))
                throw new ArgumentOutOfRangeException("seconds");
            this.seconds = seconds;
        }

        public bool Due(float now)
        {
            // Example with 2 s: Due(0) true, Due(1.5) false, Due(2) true and the next due time
            // becomes 4.
            if (armed && now < next) return false;
            armed = true;
            next = now + seconds;
            return true;
        }

        /// <summary>
        /// Only disarms; the next Due call fires regardless of time.
        /// </summary>
        public void Reset() { armed = false; }
    }
}
