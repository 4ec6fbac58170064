using System;

namespace ZalraRia.Wildblood
{
    /// <summary>
    /// Convenience draws built on top of the single uniform source.
    /// Keeping these out of the interface means a fake needs only <see cref="IDice.Value"/>.
    /// </summary>
    public static class DiceExtensions
    {
        /// <summary>True with probability chancePercent/100; exactly one draw regardless of outcome.</summary>
        public static bool Percent(this IDice dice, float chancePercent)
        {
            // Boundary values still consume their single draw so callers see a stable sequence.
            if (chancePercent <= 0f) { dice.Value(); return false; }
            // A certain hit still draws once, so the sequence of later rolls does not depend on
            // the chance value.
            if (chancePercent >= 100f) { dice.Value(); return true; }
            // Example: a draw of 0.25 at 30 percent gives 25 < 30, so the roll succeeds.
            return dice.Value() * 100f < chancePercent;
        }

        /// <summary>Uniform integer in [min, maxExclusive) from one draw.</summary>
        public static int Range(this IDice dice, int min, int maxExclusive)
        {
            // An empty or inverted range returns min but still uses up its one draw.
            if (maxExclusive <= min) { dice.Value(); return min; }
            // Clamping just below 1 keeps a draw of exactly 1.0 from producing maxExclusive.
            var v = Math.Min(0.99999994f, Math.Max(0f, dice.Value()));
            // Example: a draw of 0.5 over [2, 6) gives 2 + floor(0.5 * 4) = 4.
            return min + (int)Math.Floor(v * (maxExclusive - min));
        }

        /// <summary>Index chosen by weight from one draw (RNGesus-style loot roll).</summary>
        public static int PickWeighted(this IDice dice, float[] weights)
        {
            if (weights == null) { throw new ArgumentNullException(nameof(weights)); }
            var total = 0f;
            // Negative weights count as zero, so they can never shrink the total.
            foreach (var w in weights) { total += Math.Max(0f, w); }
            // The draw is taken before the zero-total check, so every call consumes exactly one
            // value.
            var pick = Math.Min(0.99999994f, Math.Max(0f, dice.Value())) * total;
            // When all weights are zero or negative, index 0 is returned even if its own weight is
            // zero.
            if (total <= 0f) { return 0; }
            var lastPositive = 0;
            var acc = 0f;
            for (var i = 0; i < weights.Length; i++)
            {
                if (weights[i] <= 0f) { continue; }
                lastPositive = i;
                acc += weights[i];
                // Example: weights {1, 0, 3} with pick 2.0 pass acc 1 and then reach acc 4, so the
                // result is 2.
                if (pick < acc) { return i; }
            }
            // Floating-point residue lands on the last weighted bucket, never on a zero-weight one.
            return lastPositive;
        }
    }
}
