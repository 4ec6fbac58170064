using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Integration;

/// One out-of-star Harmony seam, fully named in the Wildblood registry: the
/// exact type, its source-backed path, the owner of
/// the gameplay that the belt-equipped hook would also drive, and why it is not
/// active. Naming the type, never a subset of it, is what makes the seam's patch a
/// NO-OP by construction: a type active in a star owns ONLY that star's dormant
/// guards, so turning the off-star hook on would run foreign gameplay (spawner
/// respawn is Delve's Creature Respawn, live everywhere; the dungeon chest refill is
/// Delve's, whose converter maps the dungeon loot timer - both refill one chest).
/// ClientPrefabPatch is not listed: it lives in star adapter namespaces, so a belt
/// damage star's star-gated adapter already IS the no-op (client bodies are inert).
public sealed class HookExclusion
{
    /// <summary>
    /// Nothing is validated here; the values are stored as given.
    /// </summary>
    public HookExclusion(string typeName, string path, string owner, string reason)
    {
        TypeName = typeName;
        Path = path;
        Owner = owner;
        Reason = reason;
    }

    public string TypeName { get; }
    public string Path { get; }
    public string Owner { get; }
    public string Reason { get; }

    /// <summary>
    /// The diagnostic form is the type name plus its owner, e.g. "DungeonLootPatch (Delve)".
    /// </summary>
    public override string ToString() => TypeName + " (" + Owner + ")";
}

/// The fail-closed Harmony patch-surface guard (the time-capsule answer to old
/// seams over new code). Every plugin class carrying
/// Harmony patch metadata must be named in exactly one of two places - the native
/// star discovery registry, or below - and only a REGISTERED patch may auto-apply.
/// New seams therefore fail closed until a source-backed decision names them: a
/// registered-but-off-star native hook, or any unclassified one. The test project
/// proves each native hook's OWN namespace matches its star, and that every other
/// patch is one of these, with the reason each is off-star.
public static class HookActivation
{
    /// Wildblood's own namespace: belongs to its star exactly like a native owner.
    public const string RuntimeNamespace = "ZalraRia.Wildblood.Runtime";

    /// <summary>
    /// This prefix only builds the Path strings. Matching never uses it; matching goes by TypeName
    /// alone. Both spawner seams point at the same source file.
    /// </summary>
    private const string Patches = "src/Wildblood.Plugin/Native/Patches/";

    /// The out-of-star Harmony seams held dormant, named and sourced. Each is the
    /// reason that PATCH stays off in every game until Wildblood's own replacement
    /// is reviewed: its foreign gameplay also runs, so a per-seam toggle would have
    /// to own one foreign behavior arm at a time - the recorded escape clause this
    /// registry enforces rather than buys. Everything NOT here either owns its
    /// gameplay in its own star, or is a belt-free visual/hook with no foreign
    /// gameplay to own. The registry owns the two spawner seams, whole (a
    /// camp-spawner cell has both a per-instance replenish and a first-spawn path;
    /// sealing only the replenish left the cell filled at first spawn - the exact
    /// whack the re-review caught), and the test project proves the registry
    /// carries the same typed coverage as the native CampSpawnerAuthorityGuard
    /// (re-asserted, not re-proven: the native guard's reach through arbitrary
    /// fields stays its source-true bound, never "whole by invariant").
    public static IReadOnlyList<HookExclusion> Excluded { get; } =
    [
        new HookExclusion("SpawnerRespawnPatch", Patches + "SpawnerRespawnPatch.cs", "Delve",
            "camp and dungeon spawner respawn is Delve's Creature Respawn (DV15)"),
        new HookExclusion("SpawnerFirstSpawnPatch", Patches + "SpawnerRespawnPatch.cs", "Delve",
            "camp and dungeon spawner respawn is Delve's Creature Respawn (DV15)"),
        new HookExclusion("DungeonLootPatch", Patches + "DungeonLootPatch.cs", "Delve",
            "dungeon chest refill is Delve's (its converter maps the dungeon loot timer); both refilling one chest must not happen"),
    ];

    /// True if this type is one of the named exclusions.
    public static bool IsExcluded(string typeName) => Excluded.Any(e => e.TypeName == typeName);

    /// The native star names every out-of-star PATCH type in the plugin. This is
    /// the FINAL discovery contract: shared= names both arms by construction, and
    /// the test project proves every compiled hook agrees.
    public static IReadOnlyList<string> NativeFoundation { get; } =
    [
        "ZalraRia.Wildblood.Adopted.Patches.CharacterLifecyclePatch",
        "ZalraRia.Wildblood.Adopted.Horde.HordeSpawnPatch",
        "ZalraRia.Wildblood.Adopted.Patches.NativeLevelDamagePatch",
        "ZalraRia.Wildblood.Adopted.Patches.HitPatch",
        "ZalraRia.Wildblood.Adopted.Patches.LootPatch",
        // Mutation: an authored boss's loot resolves on the dead (the
        // BossProgression run owns the record, and the resolve Prefix recovers
        // which); excluded bosses pass every Prefix unchanged.
        "ZalraRia.Wildblood.Adopted.Patches.DeathPatch",
        // Mutation: a mod's Set (the preservation assist's deliberate dark
        // write, or any other) must not open an authored boss's reward board over
        // a boss that never died; the legitimate grant writes Add and Remove.
        "ZalraRia.Wildblood.Adopted.Runtime.BossProgressSetGuard",
        // The same record's Remove leg: the definite would-be despawn queues
        // the LEGACY roll AND the Wildblood filter - withheld, a visible bounded
        // record (an escape through DespawnAsync observed on the real core).
        "ZalraRia.Wildblood.Adopted.Runtime.BossProgressRemoveGuard",
        // The same record: AddRandomReward's rolls
        // and the boss's death ragdoll must not run on a board that never opened.
        "ZalraRia.Wildblood.Adopted.Runtime.BossRewardDropScope",
        "ZalraRia.Wildblood.Adopted.Runtime.BossRewardRagdollScope",
        "ZalraRia.Wildblood.Adopted.Patches.DeathRagdollPatch",
        "ZalraRia.Wildblood.Adopted.Patches.TierRisePatch",
        "ZalraRia.Wildblood.Adopted.Patches.TierStartPatch",
        "ZalraRia.Wildblood.Adopted.Patches.TierKeysPatch",
        "ZalraRia.Wildblood.Adopted.Patches.WorldExitPatch",
        "ZalraRia.Wildblood.Adopted.Patches.AltarStartPatch",
        "ZalraRia.Wildblood.Adopted.Patches.AltarHoverPatch",
        "ZalraRia.Wildblood.Adopted.Patches.AltarLockPatch",
        "ZalraRia.Wildblood.Adopted.Patches.AltarSpawnPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BirthPatch",
        "ZalraRia.Wildblood.Adopted.Patches.EggLaidPatch",
        "ZalraRia.Wildblood.Adopted.Patches.GrowUpPatch",
        "ZalraRia.Wildblood.Adopted.Patches.HatchPatch",
        "ZalraRia.Wildblood.Adopted.Scaling.NativeLevelHealthPatch",
        "ZalraRia.Wildblood.AdoptedCm.NativePseudoChancePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureTargetingPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureTargetingDestroyPatch",
        // The vendored core's OWN accounting (its storage-ownership identity
        // deliberately avoids ISaveDataRegistration): one store per path
        // with its own tracker and forget, both before the descriptor's
        // Load/Save. System-wide so a mod that loads or saves this store
        // cannot create a second one over the same path.
        "ZalraRia.Wildblood.AdoptedCm.NativePressureSavePatch",
        "ZalraRia.Wildblood.AdoptedCm.NativePressureShutdownPatch",
        // The luck star's native definition - displayed luck, the RPC, and
        // the mapper: always on, equal inert in every star that never loaded it.
        "ZalraRia.Wildblood.AdoptedLuck.CharacterDropPatch",
        "ZalraRia.Wildblood.AdoptedLuck.PlayerLoadPatch",
        "ZalraRia.Wildblood.AdoptedLuck.PlayerSavePatch",
        "ZalraRia.Wildblood.AdoptedLuck.PlayerSpawnPatch",
        "ZalraRia.Wildblood.AdoptedLuck.PlayerDestroyPatch",
        "ZalraRia.Wildblood.AdoptedLuck.PlayerLuckRpcPatch",
    ];

    /// The stat star's native hooks: both arms are ALWAYS ON - the loot star
    /// has no Lore file and no first-encounter record to drop, and the stat star's
    /// level zero rides on BOTH (equal inert in every other game).
    public static IReadOnlyList<string> NativeEffects { get; } =
    [
        "ZalraRia.Wildblood.Adopted.Patches.LoadedWeaponUnequipPatch",
        "ZalraRia.Wildblood.Adopted.Patches.LoadedWeaponEquipPatch",
        "ZalraRia.Wildblood.Adopted.Patches.AnimSpeedPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BossBoardDeathPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BossBoardStartPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BossDamagePatch",
        "ZalraRia.Wildblood.Adopted.Patches.BossHintDeathPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BossHintStartPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BrutalBlockPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BrutalBlowPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BrutalFallPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BrutalFlightPatch",
        "ZalraRia.Wildblood.Adopted.Patches.BrutalMarkPatch",
        "ZalraRia.Wildblood.Adopted.Patches.CloneAttackPatch",
        "ZalraRia.Wildblood.Adopted.Patches.CloneHitPatch",
        "ZalraRia.Wildblood.Adopted.Patches.ColossalAttackPatch",
        "ZalraRia.Wildblood.Adopted.Patches.ColossalCorpseMadePatch",
        "ZalraRia.Wildblood.Adopted.Patches.ColossalCorpseWakePatch",
        "ZalraRia.Wildblood.Adopted.Patches.CorrodentPatch",
        "ZalraRia.Wildblood.Adopted.Patches.EchoAimPatch",
        "ZalraRia.Wildblood.Adopted.Patches.EchoAttackPatch",
        "ZalraRia.Wildblood.Adopted.Patches.EchoCuePatch",
        "ZalraRia.Wildblood.Adopted.Patches.EnemyPatch",
        "ZalraRia.Wildblood.Adopted.Patches.FrostHealPatch",
        "ZalraRia.Wildblood.Adopted.Patches.GildedEnemyPatch",
        "ZalraRia.Wildblood.Adopted.Patches.GildedFleePatch",
        "ZalraRia.Wildblood.Adopted.Patches.GildedFriendPatch",
        "ZalraRia.Wildblood.Adopted.Patches.GraviticPullPatch",
        "ZalraRia.Wildblood.Adopted.Patches.MotionPatch",
        "ZalraRia.Wildblood.Adopted.Patches.IceFrictionPatch",
        "ZalraRia.Wildblood.Adopted.Patches.IceSlipPatch",
        "ZalraRia.Wildblood.Adopted.Patches.JuggernautPushbackPatch",
        "ZalraRia.Wildblood.Adopted.Patches.JuggernautStaggerDamagePatch",
        "ZalraRia.Wildblood.Adopted.Patches.JuggernautStaggerPatch",
        "ZalraRia.Wildblood.Adopted.Patches.NightfallChillPatch",
        "ZalraRia.Wildblood.Adopted.Patches.NightfallSkyPatch",
        "ZalraRia.Wildblood.Adopted.Patches.PiercingArmourPatch",
        "ZalraRia.Wildblood.Adopted.Patches.PortalSpawnPointPatch",
        "ZalraRia.Wildblood.Adopted.Patches.PortalStartPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessCrouchPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessDayPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessNoisePatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessRetargetPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessSleepPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessStealthPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessSummonPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessTargetPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessThinkPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RelentlessUnarmedPatch",
        "ZalraRia.Wildblood.Adopted.Patches.ShriekCastPatch",
        "ZalraRia.Wildblood.Adopted.Patches.ShriekRpcPatch",
        "ZalraRia.Wildblood.Adopted.Patches.StarCorpseMadeHumanoidPatch",
        "ZalraRia.Wildblood.Adopted.Patches.StarCorpseMadePatch",
        "ZalraRia.Wildblood.Adopted.Patches.StarCorpseWakePatch",
        "ZalraRia.Wildblood.Adopted.Patches.StarLookColorPatch",
        "ZalraRia.Wildblood.Adopted.Patches.ThievingDespawnPatch",
        "ZalraRia.Wildblood.Adopted.Patches.ThievingParryPatch",
        // The vendored CreatureManager semantic core: subscribed barrels the
        // SERVER honors and the belt client applies through a star-gated client
        // adapter; the rest of the core is daemon-global or inert universally.
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerAttackStartSpeedPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerBurningTickScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterAnimEventSpeedPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterApplyPushbackPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterBlockStaggerDamagePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterHealPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterModifierUpdatePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterOnDeathPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterRpcDamagePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCharacterSetHealthPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerCreatureSpawnerBlockPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerFireSourcePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerHumanoidBlockStaggerScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerHumanoidGetTimeSinceLastAttackPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerMonsterAiBlamerFleePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerMonsterAiBlinkAlertPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerMonsterAiBlinkRangePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerObjectDbAwakeStatusPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerObjectDbCopyStatusPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerPlayerControlDebuffUpdatePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerPlayerGetBodyArmorPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerPlayerOnDeathPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerPlayerOnRespawnPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerPoisonSourcePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerPoisonTickScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerSpawnAreaBlockPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerSpawnBlockQueryPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerSpawnPointBlockPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerSpawnerGroupBlockPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerSpiritSourcePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerUndodgeableAoeScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerUndodgeableAttackScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerUndodgeableDamageDispatchPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerUndodgeableDamageScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerUndodgeableDodgeQueryPatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerUndodgeableProjectileScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerVortexProjectileImpactScopePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerVortexDirectProjectileDamagePatch",
        "ZalraRia.Wildblood.AdoptedCm.CreatureManagerVortexRpcDamageMarkerPatch",
    ];

    /// The recap star's native hooks - two arms, equal inert in every game
    /// that never loaded the Recap star (zero standing code).
    public static IReadOnlyList<string> NativeRecap { get; } =
    [
        "ZalraRia.Wildblood.Adopted.Patches.RecapHitPatch",
        "ZalraRia.Wildblood.Adopted.Patches.RecapDeathPatch",
    ];

    /// The TargetHealth star's native hooks: HUD numbers, cloak name/bar,
    /// hover, hatchling banner, plus the vendored CM class-info tooltip display
    /// core (ONE more seam - Wildblood-owned both arms; the server-side defeat
    /// count is root star code).
    public static IReadOnlyList<string> NativeDisplay { get; } =
    [
        "ZalraRia.Wildblood.Adopted.Patches.EnemyHudPatch",
        "ZalraRia.Wildblood.Adopted.Patches.EnemyHudCloakPatch",
        "ZalraRia.Wildblood.Adopted.Patches.HoverNamePatch",
        "ZalraRia.Wildblood.Adopted.Patches.EggHoverPatch",
        "ZalraRia.Wildblood.Adopted.Patches.EggTooltipPatch",
    ];

    /// The withdrawal transfers guard: profile load/death plus the
    /// inventory/action barrels - four of ours and the one vendored assist seam.
    /// Constant-inert with the subsystem (no native: import entry).
    public static IReadOnlyList<string> NativeTheft { get; } =
    [
        "ZalraRia.Wildblood.Adopted.Transfers.TheftProfileLoadGuard",
        "ZalraRia.Wildblood.Adopted.Transfers.TheftDeathGuard",
        "ZalraRia.Wildblood.Adopted.Transfers.TheftInventoryWritesGuard",
        "ZalraRia.Wildblood.Adopted.Transfers.TheftInventoryLoadsGuard",
        "ZalraRia.Wildblood.Adopted.Transfers.TheftPlayerActionsGuard",
    ];

    /// The names star's native hooks - the IngamePlayerSettings
    /// compendium tabs, name authority + gathering.
    public static IReadOnlyList<string> NativeLore { get; } =
    [
        "ZalraRia.Wildblood.AdoptedCm.CompendiumListPatch",
        "ZalraRia.Wildblood.AdoptedCm.CompendiumShowPatch",
    ];

    /// The raids star's native hooks.
    public static IReadOnlyList<string> NativeRaids { get; } =
    [
        "ZalraRia.Wildblood.Adopted.Raids.GearTierPatch",
        "ZalraRia.Wildblood.Adopted.Raids.RaidCoinPatch",
        "ZalraRia.Wildblood.Adopted.Raids.RaiderAttachPatch",
        "ZalraRia.Wildblood.Adopted.Raids.RaiderLeavePatch",
        "ZalraRia.Wildblood.Adopted.Raids.RaidNetPatch",
        "ZalraRia.Wildblood.Adopted.Raids.GameRaidSpacingPatch",
        "ZalraRia.Wildblood.Adopted.Raids.RaidDropPatch",
    ];

    /// <summary>
    /// This must stay below the list properties. Static initializers run in the order they appear,
    /// so moving it above them would read null lists. Full names are compared ordinally, and a name
    /// that appears in two lists collapses to one entry.
    /// </summary>
    private static readonly HashSet<string> NativeNames = new(
        NativeFoundation.Concat(NativeEffects).Concat(NativeRecap)
            .Concat(NativeDisplay).Concat(NativeTheft).Concat(NativeLore)
            .Concat(NativeRaids),
        StringComparer.Ordinal);

    /// What the discovery gate must consult before activating a type: always for
    /// Wildblood's own namespace (every arm passes Prefixes/gates unchanged off its
    /// star - the PENDING-EXIT and off-star-equivalence proof obligations),
    /// otherwise exactly the native star names; a named exclusion never
    /// activates, regardless of namespace.
    public static bool MayActivate(string ns, string typeName, bool hasHarmonyPatch)
    {
        // The exclusion check runs before any allow rule, so an excluded bare type name is refused
        // in every namespace. A null namespace is refused outright.
        if (!hasHarmonyPatch || ns == null || IsExcluded(typeName)) return false;
        // The named owned exclusion (the PendingExitPatch doctrine): the
        // supersession arm runs only where the Daemon Tick feature owns
        // dormancy-mode selection (Wildblood.Runtime.Compatibility.DaemonTick),
        // which the plugin reviews SEPARATELY and which no star discovery
        // registry names (Native references may never point INTO Runtime)
        // - so the class sits outside every star's
        // star-equivalence set and every badge, like RuntimeRootPatch itself;
        // WithDaemonTick's policy list reactivates it EXPLICITLY once the
        // exact, diffed Runtime SHA is reviewed.
        if (ns == RuntimeNamespace && typeName == "GenerateDropListPatch") return false;
        // Only names that appear in the star lists, Wildblood's own namespace, or its child
        // namespaces pass. The trailing dot in the prefix keeps a namespace like
        // "ZalraRia.Wildblood.RuntimeX" out.
        return NativeNames.Contains(ns + "." + typeName) ||
            ns == RuntimeNamespace ||
            ns.StartsWith("ZalraRia.Wildblood.Runtime.", StringComparison.Ordinal);
    }
}
