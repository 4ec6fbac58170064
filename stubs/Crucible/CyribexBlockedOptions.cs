// Stands in for the framework's blocked-options service (Crucible's CyribexBlockedOptions and
// MeadworksBlockedOptions): the settings a product tracks for blocking, the gate a cheat passes
// before use, and the player-facing text for each block reason.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexBlockedOptions
    {
        private static readonly Dictionary<ConfigEntryBase, Tuple<string, ConfigScope>> tracked = new Dictionary<ConfigEntryBase, Tuple<string, ConfigScope>>();

        public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool shared)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            tracked[entry] = Tuple.Create(product, scope);
        }

        public static void Untrack(ConfigEntryBase entry) { if (entry != null) tracked.Remove(entry); }

        /// <summary>Whether this side may change a tracked entry now, and why not.</summary>
        public static bool Writable(ConfigEntryBase entry, out ConfigBlockReason reason)
        {
            reason = ConfigBlockReason.None;
            if (!tracked.TryGetValue(entry, out Tuple<string, ConfigScope> row)) return true;
            AuthorityDecision decision = CyribexAuthority.Decide(row.Item1, row.Item2, true);
            reason = decision.Reason;
            return decision.Allowed;
        }

        /// <summary>
        /// A cheat may be used only where it is not locked; otherwise the player is told why once
        /// per call when notify is set.
        /// </summary>
        public static bool TryUse(string product, string id, ConfigScope scope, string label, bool notify)
        {
            AuthorityDecision decision = CyribexAuthority.Decide(product, scope);
            if (decision.Allowed && decision.Source != ConfigValueSource.FileLocked) return true;
            string text = (string.IsNullOrEmpty(label) ? id : label) + ": " + MeadworksBlockedOptions.Reason(decision.Reason);
            Plugin.Log?.LogInfo(text);
            ProductRegistration registration = Plugin.Services.Find(product);
            if (notify && registration != null && CrucibleUiPlugin.Active)
                KitNotices.Show(registration, new KitNotice(text, KitNoticeKind.TopLeft, log: false));
            return false;
        }
    }

    public static class MeadworksBlockedOptions
    {
        public static string Reason(ConfigBlockReason reason)
        {
            switch (reason)
            {
                case ConfigBlockReason.None: return "Available.";
                case ConfigBlockReason.NoCrucible: return "Crucible is not running.";
                case ConfigBlockReason.NoBrain: return "The server does not run this mod.";
                case ConfigBlockReason.NoWorldMode: return "No world is loaded.";
                case ConfigBlockReason.NotAdmin: return "Only an admin can change this.";
                case ConfigBlockReason.Standalone: return "Needs a server session.";
                default: return reason.ToString();
            }
        }
    }
}
