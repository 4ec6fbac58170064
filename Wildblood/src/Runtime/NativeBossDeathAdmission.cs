/*
 * Harmony prefix that blocks Character.CheckDeath for a living character at zero or lower health
 * until BossProgress.ReadyForDeath allows it.
 */
using ZalraRia.Wildblood.Adopted.Runtime;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime;

[HarmonyPatch(typeof(Character), "CheckDeath")]
internal static class NativeBossDeathAdmission
{
  static bool Prefix(Character __instance)
  {
    return __instance.IsDead() || __instance.GetHealth() > 0f ||
      BossProgress.ReadyForDeath(__instance);
  }
}
