/*
 * Parses a semicolon-separated "key=value" fact text into meat and wood drop rates and applies
 * them to item amounts. TryParse runs Fields, then the Ready gate, then Channel for each rate;
 * Read wraps it so a failing provider yields the default. The scaling methods take a
 * caller-supplied random sample. Prefix, Wrap and TryUnwrap tag the facts with a world id and a
 * Base64 session id.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Integration
{
    // Seasons' two drop multipliers, carried as neutral facts.
    public readonly struct SeasonDropRates
    {
        public SeasonDropRates(bool meatActive, float meat, bool woodActive, float wood)
        {
            MeatActive = meatActive;
            Meat = meat;
            WoodActive = woodActive;
            Wood = wood;
        }

        /// <summary>
        /// When built by TryParse, an inactive channel keeps rate 1.
        /// </summary>
        public bool MeatActive { get; }
        public float Meat { get; }
        public bool WoodActive { get; }
        public float Wood { get; }
    }

    public static class SeasonDrops
    {
        // Deliberately independent of the game/assembly rune compatibility scheme.
        public static readonly System.Version Version = new System.Version(1, 0);
        public const string Id = "cyribex.seasons.facts";
        public const float MinRate = 0.25f;
        public const float MaxRate = 3f;
        /// <summary>
        /// This is the ceiling for scaled stacks unless the input amount already exceeds it.
        /// </summary>
        public const int StackCap = 100;
        // Upper bound on the fact text, checked before it is split.
        public const int MaxLength = 8 * 1024;

        /// <summary>
        /// A null provider, a thrown exception or a failed parse returns the default, whose rates
        /// are 0 and whose channels are inactive, so the Active flags decide.
        /// </summary>
        public static SeasonDropRates Read(System.Func<string> provider)
        {
            try
            {
                return provider != null && TryParse(provider(), out SeasonDropRates rates)
                    ? rates
                    : default(SeasonDropRates);
            }
            catch (System.Exception)
            {
                return default(SeasonDropRates);
            }
        }

        public static bool TryParse(string text, out SeasonDropRates rates)
        {
            rates = default(SeasonDropRates);
            // Fails on empty or oversized text, a repeated known key, or a failed Ready gate.
            if (!Fields(text, out Dictionary<string, string> fields) || !Ready(fields)) return false;
            // An absent channel is accepted as inactive, but a present one that is unparsable or
            // negative fails the whole parse.
            if (!Channel(fields, "meat", out bool meatActive, out float meat)) return false;
            if (!Channel(fields, "wood", out bool woodActive, out float wood)) return false;
            rates = new SeasonDropRates(meatActive, meat, woodActive, wood);
            return true;
        }

        public static float ClampDrop(float rate)
        {
            // For example, 0.1 becomes 0.25 and 5 becomes 3.
            return rate < MinRate ? MinRate : rate > MaxRate ? MaxRate : rate;
        }

        // Below rate 1 the fraction rounds up with its own chance, so the mean matches the rate;
        // above it the result rounds up. Rate 1 and non-positive amounts pass through, and the
        // result never exceeds the larger of the cap and the input.
        public static int ScaleAmount(int amount, float rate, double sample)
        {
            if (amount <= 0 || rate == 1f) return amount;
            double exact = (double)amount * rate;
            double scaled;
            if (rate < 1f)
            {
                double floor = System.Math.Floor(exact);
                // With amount 5 and rate 0.5, exact is 2.5, so sample 0.3 gives 3 and sample 0.7
                // gives 2.
                scaled = floor + (sample < exact - floor ? 1d : 0d);
            }
            else
            {
                // Subtracting 1e-9 stops a product within 1e-9 above a whole number from rising to
                // the next one. For example, 3 × 1.5 gives 4.5, which rounds up to 5.
                scaled = System.Math.Ceiling(exact - 1e-9d);
            }
            // A negative rate from a caller yields a negative product, which is returned as 0.
            if (scaled < 0d) return 0;
            // Saturates before the cast so a huge product cannot overflow.
            int value = scaled >= int.MaxValue ? int.MaxValue : (int)scaled;
            int ceiling = System.Math.Max(StackCap, amount);
            // Amount 60 at rate 3 gives 180, which is capped to 100; amount 150 at rate 2 gives
            // 300, which is capped to 150.
            return value > ceiling ? ceiling : value;
        }

        public static void ScaleRange(
            int min, int max, float rate, double sample, out int scaledMin, out int scaledMax)
        {
            // Rate 1 returns the inputs untouched, even when max is below min.
            if (rate == 1f)
            {
                scaledMin = min;
                scaledMax = max;
                return;
            }
            // Apply the bounded draw to the ORIGINAL range in both edges. A presentation minimum
            // manufactured by a rescue must never become the maximum's independent floor.
            scaledMin = ScaleAmount(min, rate, sample);
            scaledMax = ScaleAmount(System.Math.Max(min, max), rate, sample);
            // With min 1, max 3, rate 0.5 and sample 0.4, the results are 1 and 2. The lift only
            // matters if scaling reorders the edges.
            if (scaledMax < scaledMin) scaledMax = scaledMin;
        }

        // The caller owns the boss pass and normalization/stage arithmetic. This method only changes
        // an eligible meat or hide amount.
        public static int Stack(string name, int amount, float rate, bool enabled, double sample)
        {
            // Leaves the amount unchanged when disabled or when the name does not qualify.
            return enabled && IsMeatOrHide(name) ? ScaleAmount(amount, rate, sample) : amount;
        }

        public static bool IsMeatOrHide(string name)
        {
            // Blocked markers win, so "HelmetLeather" fails even though it contains "Leather". All
            // matching is ordinal and case-sensitive.
            if (string.IsNullOrEmpty(name) || BlockedName(name)) return false;
            return name.EndsWith("Meat", System.StringComparison.Ordinal) || name == "NeckTail" ||
                name.IndexOf("Hide", System.StringComparison.Ordinal) >= 0 ||
                name.IndexOf("Pelt", System.StringComparison.Ordinal) >= 0 ||
                name.IndexOf("Leather", System.StringComparison.Ordinal) >= 0;
        }

        public static bool IsWood(string name)
        {
            // Matches exact, case-sensitive names only.
            return name == "Wood" || name == "FineWood" || name == "RoundLog" ||
                name == "ElderBark" || name == "YggdrasilWood";
        }

        public static string Prefix(long worldId, string sessionId)
        {
            // World id 42 with session "ab" gives "1|42|YWI=|". Base64 never contains '|', so the
            // session field cannot end early, and a null session encodes like an empty one.
            return "1|" + worldId.ToString(CultureInfo.InvariantCulture) + "|" +
                System.Convert.ToBase64String(Encoding.UTF8.GetBytes(sessionId ?? "")) + "|";
        }

        public static string Wrap(long worldId, string sessionId, string facts)
        {
            return Prefix(worldId, sessionId) + facts;
        }

        /// <summary>
        /// Fails for a different world or session, leaving facts empty.
        /// </summary>
        public static bool TryUnwrap(string carrier, long worldId, string sessionId, out string facts)
        {
            facts = "";
            if (string.IsNullOrEmpty(carrier)) return false;
            string prefix = Prefix(worldId, sessionId);
            if (!carrier.StartsWith(prefix, System.StringComparison.Ordinal)) return false;
            facts = carrier.Substring(prefix.Length);
            return true;
        }

        /// <summary>
        /// Each marker is matched as a substring anywhere in the name.
        /// </summary>
        private static readonly string[] Blocked =
        {
            "Trophy", "Cape", "Armor", "Helmet", "Legs", "Chest", "Arrow", "Bow",
            "Shield", "Axe", "Sword", "Knife", "Spear", "Mace", "Atgeir", "Saddle"
        };

        private static bool BlockedName(string name)
        {
            // RecipeData exposes neither RecipeType nor its crafting station, so equipment and
            // trophies are blocked by name.
            return Blocked.Any(marker => name.IndexOf(marker, System.StringComparison.Ordinal) >= 0);
        }

        private static bool Channel(Dictionary<string, string> fields, string key,
            out bool active, out float rate)
        {
            // Absence is not an error: the channel stays inactive at rate 1. A present 0 becomes
            // active and is clamped to 0.25.
            active = false;
            rate = 1f;
            if (!fields.ContainsKey(key)) return true;
            if (!Number(fields, key, out float value) || value < 0f) return false;
            active = true;
            rate = ClampDrop(value);
            return true;
        }

        private static bool Ready(Dictionary<string, string> fields)
        {
            // Requires effects exactly 1, season 0 to 3, length at least 1 and day from 0 to
            // length; a missing key fails.
            if (!Integer(fields, "effects", out int effects) || effects != 1) return false;
            if (!Integer(fields, "season", out int season) || season < 0 || season > 3) return false;
            return Integer(fields, "day", out int day) && Integer(fields, "length", out int length) &&
                length >= 1 && day >= 0 && day <= length;
        }

        private static bool Fields(string text, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Defense in depth for the public provider path: this method may be given facts directly.
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
            // Keys are compared exactly and untrimmed, so " effects" is ignored like any unknown
            // key. Unknown keys may repeat, but a repeated known key rejects the text.
            foreach (string part in text.Split(';'))
            {
                int separator = part.IndexOf('=');
                if (separator <= 0) continue;
                string key = part.Substring(0, separator);
                if (key != "effects" && key != "season" && key != "day" && key != "length" &&
                    key != "meat" && key != "wood") continue;
                if (fields.ContainsKey(key)) return false;
                fields.Add(key, part.Substring(separator + 1));
            }
            return true;
        }

        private static bool Integer(Dictionary<string, string> fields, string key, out int value)
        {
            value = 0;
            // The Integer style allows a sign and surrounding whitespace but no thousands
            // separators.
            return fields.TryGetValue(key, out string text) &&
                int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool Number(Dictionary<string, string> fields, string key, out float value)
        {
            value = 0f;
            // The Float style accepts a decimal point and an exponent; NaN and infinity are
            // rejected.
            return fields.TryGetValue(key, out string text) &&
                float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
