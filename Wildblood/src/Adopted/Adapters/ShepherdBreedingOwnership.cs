using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace ZalraRia.Wildblood.Adopted.Adapters {
    /// <summary>Whether our breeding hook is the single owner of offspring mutations — per <i>birth</i>, not per load. Before its first capability bind, Crucible's coordinator defers the provider (Version 0 → absent), so an early birth falls back and a later one is provider-owned alone; an install/provider sequence change re-evaluates here.</summary>
    internal static class ShepherdBreedingOwnership {
        internal const string Capability = "meadworks.husbandry.breeding";
        private static readonly Version Version = new Version(1, 0);
        internal static bool FallbackActive {
            // The fallback acts only while the product and the general switch are on; any
            // exception means it stands down.
            get { try { return ZalraRia.Wildblood.Runtime.WildbloodModules.ProductActive(out _) && WildbloodPlugin.Settings?.Get(WildbloodSettings.General.Enabled) == true && FallbackOwnsBirth; } catch (Exception) { return false; } }
        }
        /// <summary>May the direct hook act — true on absence, every mismatch, and a throwing getter (the zero-write-in-the-losing-state half; the other half, Husbandry refusing, lives in its own adapter).</summary>
        internal static bool FallbackOwnsBirth {
            // Resolved on every read, not cached, so the answer follows the current provider. A
            // missing, null or false-returning provider hands the birth to the fallback; a throw
            // returns false.
            get { try { Func<bool> provider; return !ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(Capability, Version, out provider) || provider == null || !provider(); } catch (Exception) { return false; } }
        }
    }
}
