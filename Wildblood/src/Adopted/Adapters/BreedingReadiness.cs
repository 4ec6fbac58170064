/*
 * Registers a version 1.0 parameterless boolean readiness check. It answers true once native rules
 * are ready and false until session authority is ready. Otherwise the answer depends on the
 * product's block reason, this peer's authority and the General Enabled setting.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Adapters {
    public static class BreedingReadiness {
        public const string Id = "cyribex.wildblood.breeding_ready";
        public static readonly Version Version = new Version(1, 0);
        public static void Register(ProductRegistration registration) {
            if (registration == null) { throw new ArgumentNullException("registration"); }
            registration.AddCapability<Func<bool>>(Id, Version, Ready);
        }
        public static bool Ready() {
            // Any exception while reading runtime or session state reports not ready.
            try {
                if (Wildblood.Runtime.Plugin.NativeRulesReady) { return true; }
                if (!Cyribex.Crucible.Plugin.Session.AuthorityReady) { return false; }
                ConfigBlockReason reason;
                // An inactive product with no block reason, or only NoWorldMode, counts as ready
                // on every peer; other block reasons count as ready only on the authority.
                if (!WildbloodModules.ProductActive(out reason)
                 && (reason == ConfigBlockReason.None || reason == ConfigBlockReason.NoWorldMode)) {
                    return true;
                }
                if (!Cyribex.Crucible.Plugin.Session.IsAuthority) { return false; }
                if (!WildbloodModules.ProductActive(out reason)) { return true; }
                return Wildblood.Runtime.Plugin.Settings != null
                    && !Wildblood.Runtime.Plugin.Settings.Get(WildbloodSettings.General.Enabled);
            } catch (Exception) { return false; }
        }
    }
}
