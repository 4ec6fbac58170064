using HarmonyLib;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Patches
{
    /// <summary>
    /// Gives every creature that wakes with a live network view its EliteController, which then
    /// settles its stars and traits. Players, and the prefabs the settings protect, get none.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class CharacterLifecyclePatch
    {
        static void Postfix(Character __instance)
            => Guard.Run<Character>("Character.Awake elite", Attach, __instance);

        internal static void Attach(Character character)
        {
            if (character == null || character.IsPlayer() || character.GetComponent<EliteController>() != null)
                return;
            // A creature made while a spawn source is open (a console spawn) takes that source.
            AdoptedCm.CreatureManagerSpawnLifecycle.RecordAwake(character);
            // A view that is not valid is a copy without a network object, which has nothing to
            // store traits on.
            if (character.m_nview == null || !character.m_nview.IsValid() || ProtectedCreatures.IsProtected(character.gameObject))
                return;
            character.gameObject.AddComponent<EliteController>();
        }
    }
}
