using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>One tamed creature's game-gained star level, persisted on its object.</summary>
internal static class TameGameLevel
{
    public const string Key = "wildblood.game_level";

    /// <summary>Marks a creature whose stars were gained in game; an old save leaves it unset.</summary>
    public const string Mark = "wildblood.tame_game_stars";

    /// <summary>
    /// Only the value 1 counts as marked. An unset key reads as 0.
    /// </summary>
    public static bool Marked(ZDO? zdo) => zdo is not null && zdo.GetInt(Mark, 0) == 1;
    public static void Release(ZDO? zdo) { if (zdo is not null) Marked(zdo); }
    /// <summary>
    /// Writes 0 only when currently marked, so unmarked objects are left untouched.
    /// </summary>
    public static void Clear(ZDO? zdo) { if (Marked(zdo)) zdo!.Set(Mark, 0); }

    /// <summary>
    /// Parks a creature at the level the game gave it: the level is saved and marked, and its rolled
    /// stars are stored for a later restore.
    /// </summary>
    public static void Park(ZDO zdo, int stars)
    {
        zdo.Set(TraitKeys.Stars, stars);
        zdo.Set(Key, zdo.GetInt(ZDOVars.s_level, 1));
        zdo.Set(Mark, 1);
    }
}
