using System;

namespace ZalraRia.Wildblood.Visuals
{
    /// <summary>
    /// Pure law for the Flame Body visuals. No Unity types: it can be
    /// tested and reasoned about without a running scene. The bounds are applied here rather than
    /// trusted to callers.
    /// </summary>
    public static class FlameVisualPolicy
    {
        /// <summary>Matches the game's FireBurning asset clock: 7 s.</summary>
        public const float DefaultLife = 7f;

        /// <summary>Default flame radius.</summary>
        public const float DefaultRadius = 1f;

        /// <summary>
        /// One emission tile per body scale. Radius arrives straight off the protocol,
        /// so it is floored before scaling.
        /// </summary>
        public static float BodyScale(float radius) => Math.Max(0.5f, radius * 2f) * 0.4f;

        /// <summary>
        /// Cloaked or cloning players are never drawn, so neither they nor their effect expose the
        /// flame.
        /// </summary>
        public static bool BodyVisible(bool cloaked, bool cloning) => !cloaked && !cloning;

        /// <summary>
        /// Ground decals yield to the native fire field whenever it is available at a positive
        /// density. The density passes through the density clamp first: a bad protocol value must
        /// degrade to the same sanitized decision.
        /// </summary>
        public static bool DrawDecals(bool flamesAvailable, float density) =>
            !flamesAvailable || Density(density) <= 0f;

        /// <summary>
        /// NaN passes through this clamp unchanged, because Math.Max and Math.Min both return NaN
        /// when given NaN.
        /// </summary>
        private static float Density(float value) => Math.Max(0f, Math.Min(1f, value));

        /// <summary>
        /// The base rate is budgeted for the maximum 64x64 body. A micro body owes fewer patches, so
        /// its fractional debt would never reach one under the base rate: the same protocol rate
        /// divided by the body's own density gives every size the same patch rate.
        /// The floor only keeps a density the sanitizer would reject from dividing by zero.
        /// </summary>
        public static float PerPatchRate(float densityAdjustedRate, float density) =>
            densityAdjustedRate / Math.Max(Density(density), 0.01f) * 0.5f;

        /// <summary>
        /// Whole decal patches owed after this frame's cadence. Fractional debt carries across
        /// frames instead of silently dropping.
        /// </summary>
        public static int Take(ref float owed, float rate, int patches, float elapsed, float density)
        {
            var shaped = Density(density);
            // Zero patches, no elapsed time or zero density all give zero demand.
            var demand = patches * elapsed * shaped;
            // With no demand, the carried debt is discarded instead of being kept for later.
            owed = demand > 0f ? owed + rate * demand : 0f;
            // Example: owed 2.7 gives 2 patches now and keeps 0.7 for the next frame.
            var whole = (int)Math.Floor(owed);
            owed -= whole;
            return whole;
        }
    }
}
