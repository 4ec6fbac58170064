using System;

namespace ZalraRia.Wildblood
{
    /// <summary>
    /// Deterministic dice over a user-supplied seed, so a failing random session can be
    /// reproduced exactly.
    /// </summary>
    public sealed class SeededDice : IDice
    {
        private readonly Random random;

        /// <summary>
        /// The same seed always replays the same sequence of values.
        /// </summary>
        public SeededDice(int seed) => this.random = new Random(seed);

        /// <summary>
        /// NextDouble returns a value in [0, 1), but the cast to float can round it up to 1.0,
        /// which is why the extension methods clamp it.
        /// </summary>
        public float Value() => (float)this.random.NextDouble();
    }
}
