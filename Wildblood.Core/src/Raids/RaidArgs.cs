/*
 * Parses a raid start command into coins, an optional tier and an optional request id, and maps
 * tiers to fixed stakes.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Wildblood.Raids
{
    public readonly struct RaidStartArgs
    {
        const int TierDigits = 3;
        RaidStartArgs(int coins, int tier, string requestId)
        {
            Coins = coins;
            Tier = tier;
            RequestId = requestId;
        }
        public int Coins { get; }
        public int Tier { get; }
        public string RequestId { get; }

        public static RaidStartParse Parse(IReadOnlyList<string> args, out RaidStartArgs parsed,
            out string badTier)
        {
            parsed = default;
            badTier = "";
            // args[0] is not checked; args[1] must be "start", and coins must be plain digits
            // because NumberStyles.None refuses signs and spaces.
            if (args == null || args.Count < 3 || args.Count > 5
                || args[1] != "start"
                || !int.TryParse(args[2], NumberStyles.None,
                    CultureInfo.InvariantCulture, out int coins))
            {
                return RaidStartParse.Usage;
            }
            int tier = -1;
            string requestId = null;
            // With five words the fourth must be a tier. With four words, one to three digits make
            // it a tier and anything else a request id, so "12" is a tier and "1234" is an id.
            if (args.Count == 5 || args.Count == 4 && LooksLikeTier(args[3]))
            {
                if (!TryTier(args[3], out tier))
                {
                    badTier = args[3];
                    return RaidStartParse.BadTier;
                }
                if (args.Count == 5) requestId = args[4];
            }
            else if (args.Count == 4)
            {
                requestId = args[3];
            }
            parsed = new RaidStartArgs(coins, tier, requestId);
            return RaidStartParse.Ok;
        }
        static bool LooksLikeTier(string word)
        {
            if (string.IsNullOrEmpty(word) || word.Length > TierDigits) return false;
            foreach (char digit in word) if (digit < '0' || digit > '9') return false;
            return true;
        }
        static bool TryTier(string word, out int tier)
        {
            // Tiers above Top fail, so "12" yields BadTier with badTier "12".
            if (LooksLikeTier(word)
                && int.TryParse(word, NumberStyles.None,
                    CultureInfo.InvariantCulture, out tier) && tier <= RaidTiers.Top)
            {
                return true;
            }
            tier = -1;
            return false;
        }
    }

    public static class RaidTiers
    {
        public const int Top = 7;
        public const int BeforeDeepNorth = 6;
        static readonly int[] FairStakes = { 100, 200, 400, 600, 900, 1300, 1800, 2400 };
        /// <summary>
        /// Clamp keeps the index in 0 to 7 to match the eight stakes, so tier -1, meaning no tier,
        /// pays 100 and tier 12 pays 2400.
        /// </summary>
        public static int FairStake(int tier) { return FairStakes[Clamp(tier)]; }
        public static int Clamp(int tier) { return System.Math.Min(Top, System.Math.Max(0, tier)); }
    }
}
