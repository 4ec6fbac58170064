  /*
   * Declares enums under two namespaces: scaling yield reasons, difficulty, spawn sources, biomes
   * and star modes, then mutations, modifiers, modifier caps and modifier groups. All are
   * zero-based in declared order.
   */
  namespace ZalraRia.Wildblood.Stars
{
    public enum PlayerScalingYieldReason { None, NamedMod, ExternalWrite }
    public enum Difficulty { Easy, Medium, Hard, VeryHard, Extreme, Custom }
    /// <summary>
    /// Unknown sits before the rift and chest entries rather than last, so those entries number
    /// above it.
    /// </summary>
    public enum SpawnSource { Natural, Spawner, SpawnArea, Ability, BossAltar, Command, PlayerSummon, Breeding, Egg, Growup, TamedRestore, Unknown, RiftContinuation, RiftPortal, RiftPack, Guardian, ChestGuardian, ChestPack }
    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean, Other }
    public enum StarMode { Wildblood, KeepExisting, Off }
}

namespace ZalraRia.Wildblood.Traits
{
    public enum Mutation { Mad, Bloated, Cloaked, Splintering, Leeching, Warding, Plated, Miasmic, Devouring, Thieving, Gilded, Blinking, Relentless, Juggernaut, Screecher, Frostbound, Mudbound, Corrodent, Cloning, Flamebound, Piercing, Howling, Binding }
    public enum Modifier { Enraged, Fire, Frost, Lightning, Spirit, ArmorPiercing, Staggering, Undodgeable, Armored, Deathward, Regenerating, Reflection, Vortex, Adaptive, Unflinching, Chameleon, Exposed, Weakened, Withered, Crippling, Disruptive, AdrenalineDrain, ToxicDeath, Swift, AttackSpeed, Vampiric, Reaping, Omen, Crushing, Blamer }
    /// <summary>
    /// Numbers run from Max4 at 0 to Off at 4, rising as the allowed count falls.
    /// </summary>
    public enum ModifierCap { Max4, Max3, Max2, Max1, Off }
    public enum ModifierGroup { Offense, Defense, Affliction, Special }
}
