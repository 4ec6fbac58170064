using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// One modifier's tuple from the rules: the roll chance in percent, then its positional
    /// parameters. A null chance or a missing trailing parameter inherits from the layer below.
    /// </summary>
    internal sealed class ModifierDefinition
    {
        internal float? Chance;

        /// <summary>
        /// Parameters in the order the modifier lists them, kept as written; numbers are read with
        /// the invariant culture when used.
        /// </summary>
        internal List<string> Values = new List<string>();

        internal ModifierDefinition Clone()
        {
            return new ModifierDefinition { Chance = Chance, Values = new List<string>(Values) };
        }

        /// <summary>
        /// Field merge: the other definition's chance and every parameter it names replace this
        /// one's; parameters it omits stay.
        /// </summary>
        internal void OverlayFrom(ModifierDefinition other)
        {
            if (other == null) return;
            if (other.Chance.HasValue) Chance = other.Chance;
            for (int i = 0; i < other.Values.Count; i++)
            {
                if (i < Values.Count) Values[i] = other.Values[i];
                else Values.Add(other.Values[i]);
            }
        }

        /// <summary>
        /// A missing or unreadable parameter gives the fallback.
        /// </summary>
        internal float Number(int index, float fallback)
        {
            return index >= 0 && index < Values.Count &&
                float.TryParse(Values[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? value
                : fallback;
        }
    }
}
