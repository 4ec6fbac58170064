using System;
using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Visuals;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    // When a star look applies, its setup replaces the colour changes; without
    // one the game's own values stand.
    [HarmonyPatch(typeof(LevelEffects), "GetColorChanges")]
    public static class StarLookColorPatch
    {
        static void Postfix(LevelEffects __instance, ref float hue, ref float saturation, ref float value)
        {
            global::LevelEffects.LevelSetup setup = null;
            try { setup = StarLook.SetupFor(__instance); }
            catch (Exception ex) { Guard.Report(ex, "LevelEffects.GetColorChanges (star look)"); }
            // A null setup, including one left by a failing lookup, keeps the game's values.
            if (setup == null) return;
            // All three values are replaced together and are never blended with the game's.
            hue = setup.m_hue;
            saturation = setup.m_saturation;
            value = setup.m_value;
        }
    }
}
