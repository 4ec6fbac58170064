using System;
using System.Linq;
using System.Text;
using ZalraRia.Wildblood.Adopted.Horde;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Visuals;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Localization;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>
/// One creature's stars and traits. On the creature's owner it rolls them once, stores them on the
/// creature's object and applies them; every other peer reads what the owner stored. What its
/// modules leave it to do decides how far it goes: all of it (Ready), or only the loot or horde
/// reading of a creature that keeps the game's own level.
/// </summary>
public sealed class EliteController : MonoBehaviour
{
    public Character Creature { get; private set; }
    public ZNetView View { get; private set; }
    public CreatureTraits Traits { get; private set; } = new CreatureTraits(0, 0);
    public BiomeRules Rules { get; private set; } = RuleState.Active.Defaults;

    /// <summary>Stars and traits are settled and applied.</summary>
    public bool Ready { get; private set; }

    /// <summary>The loot rules may read this creature: it is Ready, or settled for loot or hordes alone.</summary>
    public bool LootReady { get; private set; }

    /// <summary>Only its loot is Wildblood's: its stars are the game's level, judged again at each roll.</summary>
    public bool LootOnly { get; private set; }

    /// <summary>It keeps the game's own level and the level's native scaling.</summary>
    public bool KeepsNativeLevel { get; private set; }

    /// <summary>Only a horde's weakening applies to it.</summary>
    public bool HordeOnly { get; private set; }

    /// <summary>The biome its loot is judged in.</summary>
    public Heightmap.Biome LootBiome { get; private set; }

    /// <summary>How much faster it swings, from its stars and mutations.</summary>
    public float SwingSpeedFactor { get; private set; } = 1f;

    /// <summary>Its name with its trait names in front.</summary>
    public readonly NameTag Name = new();

    private bool settled, suspended, restoreChecked, healthCaptured, behavioursOn;
    private readonly System.Collections.Generic.List<Component> installed = new();
    private float ownedHealthBase, appliedHealth;
    private Vector3 baseScale;
    private float baseWalk, baseRun, baseSpeed;
    private SpawnSource source;

    /// <summary>The native max health the owner's scaling starts from.</summary>
    public float OwnedHealthBase => ownedHealthBase;

    /// <summary>Its max health is still the one this controller last set.</summary>
    public bool ReapingHealthBaselineOwned =>
        healthCaptured && Creature != null && Mathf.Approximately(Creature.GetMaxHealth(), appliedHealth);

    private void Awake()
    {
        Creature = GetComponent<Character>();
        View = Creature != null ? Creature.m_nview : null;
        if (View == null) View = GetComponent<ZNetView>();
        LootBiome = Heightmap.Biome.None;
        if (Creature != null) (baseWalk, baseRun, baseSpeed) = (Creature.m_walkSpeed, Creature.m_runSpeed, Creature.m_speed);
    }

    private void Update()
    {
        if (suspended) return;
        if (!settled)
        {
            AdoptedLibs.PatchGuard.Guard.Run("Wildblood creature settle", Settle);
            return;
        }
        if (Ready && Creature.IsTamed() && IsOwner())
            AdoptedLibs.PatchGuard.Guard.Run("Wildblood tamed star restore", RestoreParkedStars);
        if (behavioursOn && Creature.IsTamed())
            AdoptedLibs.PatchGuard.Guard.Run("Wildblood tamed traits", StripTamedTraits);
    }

    private void OnDestroy()
    {
        if (Creature == null) return;
        ReadyElites.Forget(Creature);
        SwingRegistry.Forget(Creature);
    }

    public bool IsOwner() => View != null && View.IsValid() && View.IsOwner();

    /// <summary>This controller still belongs to the creature's current view, and this peer owns it.</summary>
    public bool OwnsCurrentView() => Creature != null && View != null && Creature.m_nview == View && IsOwner();

    /// <summary>Adds the behaviour unless the creature already has one.</summary>
    public T InstallBehaviour<T>() where T : Component
    {
        var present = GetComponent<T>();
        if (present != null) return present;
        var added = gameObject.AddComponent<T>();
        installed.Add(added);
        return added;
    }

    /// <summary>A loot-only creature's stars, judged again from the level the game gives it now.</summary>
    public void RefreshLootIdentity(int nativeLevel)
    {
        if (LootOnly) Traits = WithStars(Traits, StarMath.StarsOfLevel(nativeLevel));
    }

    /// <summary>Stops the controller at world exit: nothing reads it or acts through it afterwards.</summary>
    public void SuspendForShutdown()
    {
        suspended = true;
        Ready = false;
        LootReady = false;
        if (Creature != null)
        {
            ReadyElites.Forget(Creature);
            SwingRegistry.Forget(Creature);
        }
        enabled = false;
    }

    /// <summary>
    /// Takes the current max health as the native base, unless it is still the value this
    /// controller last set, which would scale the scaled health again.
    /// </summary>
    public void BeginOwnedHealthApply()
    {
        if (healthCaptured && Mathf.Approximately(Creature.GetMaxHealth(), appliedHealth)) return;
        ownedHealthBase = Creature.GetMaxHealth();
    }

    /// <summary>Records the max health just set, so the next apply can tell it from a native reset.</summary>
    public void RememberOwnedHealth()
    {
        appliedHealth = Creature.GetMaxHealth();
        healthCaptured = true;
    }

    /// <summary>
    /// Waits for the rules to be adopted, then settles once by what the modules leave to it. A
    /// peer that does not own the creature waits for the owner's stored traits.
    /// </summary>
    private void Settle()
    {
        if (Creature == null || View == null || !View.IsValid() || !Plugin.NativeRulesReady) return;
        var zdo = View.GetZDO();
        if (zdo == null) return;
        bool boss = Creature.IsBoss();
        bool stars = WildbloodModules.Active(WildbloodModule.Stars);
        bool traits = WildbloodModules.Active(WildbloodModule.Traits);
        bool full = stars || traits || (boss && WildbloodModules.Active(WildbloodModule.Bosses));
        bool loot = WildbloodModules.Active(WildbloodModule.Loot);
        bool horde = WildbloodModules.Active(WildbloodModule.Horde) && WildTag.Is(zdo);
        if (!full && !loot && !horde) return;
        if (!IsOwner() && full && !TraitStore.IsResolved(zdo)) return;

        var set = RuleState.Active;
        string prefab = Utils.GetPrefabName(gameObject);
        source = SourceOf(zdo);
        if (!full)
        {
            // The creature keeps the game's level; its stars are that level.
            LootOnly = loot;
            HordeOnly = horde;
            KeepsNativeLevel = true;
            LootBiome = TraitStore.IsResolved(zdo) ? TraitStore.GetBiome(zdo) : Heightmap.FindBiome(transform.position);
            Rules = set.For(LootBiome, prefab);
            Traits = new CreatureTraits(StarMath.StarsOfLevel(Creature.GetLevel()), TraitStore.ReadSet(zdo).Mutations);
            settled = true;
            LootReady = true;
            if (HordeOnly && IsOwner()) StatApplier.ApplyHealth(Creature, Rules, Traits, false);
            return;
        }

        bool fresh = false;
        if (IsOwner())
        {
            TraitStore.MigrateNativeLevel(zdo);
            fresh = !TraitStore.IsResolved(zdo);
            if (fresh) Roll(zdo, set, prefab, boss, stars, traits);
        }
        else
        {
            // The owner wrote the level with the traits; this peer's copy follows it.
            Creature.m_level = zdo.GetInt(ZDOVars.s_level, Creature.m_level);
        }
        var stored = TraitStore.Load(zdo);
        KeepsNativeLevel = TraitStore.KeepsNativeLevel(zdo);
        LootBiome = TraitStore.GetBiome(zdo);
        Apply(stored, set, prefab, boss, fresh, traits);
    }

    /// <summary>
    /// The owner's one roll: stars by the difficulty, world tier, spawn source and distance, and
    /// mutations by the rules; then the biome, traits, level and distance factors are stored.
    /// </summary>
    private void Roll(ZDO zdo, RuleSet set, string prefab, bool boss, bool starsOn, bool traitsOn)
    {
        var biome = Heightmap.FindBiome(transform.position);
        var rules = set.For(biome, prefab);
        int tier = WorldTierReader.Current();
        int existing = Creature.GetLevel();
        var sire = TraitStore.TakeSire(zdo);
        CreatureTraits rolled;
        if (sire != null)
        {
            // A creature another one called up takes the stars and mutations it was handed.
            rolled = sire;
        }
        else if (boss)
        {
            // Bosses roll their own table, harder after each defeat, and take no mutations.
            bool bossStars = WildbloodModules.Active(WildbloodModule.Bosses) && set.Boss.Enabled;
            float boost = BossProgress.StarBoost(prefab);
            var weights = StarWeights.Effective(Boosted(set.Boss.StarChances, boost), set.MaxStars, set.RespectLevelUpRate, Game.m_enemyLevelUpRate);
            var decision = StarRoller.Decide(new StarRequest(bossStars ? StarMode.Wildblood : StarMode.KeepExisting, source, false, false, existing, weights, set.MaxStars), UnityDice.Instance);
            rolled = new CreatureTraits(decision.Stars, 0);
        }
        else
        {
            rolled = RollCreature(set, rules, biome, tier, existing, MutationBars.Of(Creature), starsOn, traitsOn);
            // One that appears where Karma has a level gains those levels; a bred, hatched or grown
            // one keeps its birth level.
            int karma = TamedStars.KeepsBirthLevel(source) ? 0 : AdoptedCm.CreatureKarmaManager.LevelsAt(transform.position);
            if (karma > 0 && rolled.Stars < set.MaxStars) rolled = WithStars(rolled, Mathf.Min(set.MaxStars, rolled.Stars + karma));
        }

        // Traits another part set before this roll (a boss's Aspects, a copy's origin) are kept.
        var kept = TraitStore.Load(zdo);
        Aspect aspect = kept.Aspect;
        int extras = kept.ExtraAspects;
        // A boss nothing handed its Aspects to (no altar, no caller) rolls them on appearance, as an altar does.
        if (boss && sire == null && aspect == Aspect.None && extras == 0 && WildbloodModules.Active(WildbloodModule.Bosses))
            aspect = Adopted.Aspects.AltarAspect.Headline(set.Boss.Aspects, prefab, out extras);
        rolled = new CreatureTraits(rolled.Stars, rolled.Mask)
        {
            Aspect = aspect, ExtraAspects = extras, PhantomCopy = kept.PhantomCopy,
            Decoy = kept.Decoy, Echo = kept.Echo, Tier = tier
        };
        TraitStore.SetBiome(zdo, biome);
        TraitStore.Save(zdo, rolled);
        // Stored stars are read back from the level, so the level carries them unless the game's
        // own level is kept.
        if (!TraitStore.KeepsNativeLevel(zdo) && !set.KeepsLevel(rolled.Stars, boss))
        {
            Creature.m_level = StarMath.LevelOfStars(rolled.Stars);
            zdo.Set(ZDOVars.s_level, Creature.m_level);
        }
        if (set.DistanceScaling && DistanceScaling.Active(true, source))
        {
            float distance = DistanceScaling.Horizontal(transform.position.x, transform.position.z);
            TraitStore.SetDistanceScaling(zdo,
                DistanceScaling.Multiplier(distance, rules.DistanceScaling, DistanceScaling.Damage),
                DistanceScaling.Multiplier(distance, rules.DistanceScaling, DistanceScaling.Health));
        }
    }

    /// <summary>
    /// A creature's roll. On a preset difficulty a creature Wildblood stars rolls on the preset's
    /// cell; otherwise the star roller decides (Custom's boosted biome row, or the level kept or
    /// zeroed by the star mode, source or modules) and the mutations roll on the same footing.
    /// Where stars are not Wildblood's, mutations roll at the 0-star chance.
    /// </summary>
    private CreatureTraits RollCreature(RuleSet set, BiomeRules rules, Heightmap.Biome biome, int tier, int existing, int barred, bool starsOn, bool traitsOn)
    {
        var mode = starsOn ? set.StarMode : StarMode.KeepExisting;
        int enabled = traitsOn ? set.Enabled : 0;
        bool preset = set.Difficulty != Difficulty.Custom;
        if (preset && mode == StarMode.Wildblood && SpawnSources.Rolls(source) && !TamedStars.KeepsBirthLevel(source))
        {
            var cell = PresetRoller.Roll(rules, set, tier, biome, barred);
            return traitsOn ? cell : new CreatureTraits(cell.Stars, 0);
        }

        var presetCell = PresetCell.For(set.Difficulty, tier, PresetTables.Rank(biome));
        var weights = preset
            ? StarWeights.Effective(presetCell.Weights, set.MaxStars, set.RespectLevelUpRate, Game.m_enemyLevelUpRate)
            : StarWeights.Effective(Boosted(rules.StarChances, At(set.StarBoost, tier)), set.MaxStars, set.RespectLevelUpRate, Game.m_enemyLevelUpRate);
        var request = new StarRequest(mode, source, TamedStars.KeepsBirthLevel(source), false, existing, weights, set.MaxStars);
        int stars = StarRoller.Decide(request, UnityDice.Instance).Stars;
        int chanceStars = mode == StarMode.Wildblood ? stars : 0;
        int mask = preset
            ? TraitRoller.RollMutationPreset(presetCell.Mutation, chanceStars, rules.TraitRules, enabled, barred, UnityDice.Instance)
            : TraitRoller.RollMutationsCustom(rules.TraitRules, chanceStars, enabled, barred, At(set.MutationBoost, tier), set.MaxMutations, UnityDice.Instance);
        return new CreatureTraits(stars, mask);
    }

    /// <summary>Settles on the stored traits: the rules, look, size, health and behaviours they give.</summary>
    private void Apply(CreatureTraits stored, RuleSet set, string prefab, bool boss, bool fresh, bool traitsOn)
    {
        Traits = stored;
        bool kept = KeepsNativeLevel || set.KeepsLevel(stored.Stars, boss);
        Rules = set.For(LootBiome, prefab);
        if (boss || kept)
        {
            // A kept level scales as the game scales it, so the star power stands neutral.
            Rules = Rules.Clone();
            Rules.Star = kept ? new StarPower() : set.Boss.Star;
        }
        SwingSpeedFactor = StatMath.SwingSpeed(Rules, Traits);
        ApplySpeed();
        StarLook.Apply(Creature, Traits.Stars);
        baseScale = transform.localScale;
        StatApplier.ApplySize(Creature, Rules, Traits);
        if (IsOwner()) StatApplier.ApplyHealth(Creature, Rules, Traits, fresh);
        // While taming strips traits, a tame's mutations stay stored but do not act.
        bool keepTraits = Plugin.Settings?.Get(WildbloodSettings.Traits.TamedKeepTraits) != false;
        if (traitsOn && !TamedTraits.Stripped(keepTraits, Creature.IsTamed()))
        {
            BehaviourInstaller.Install(this);
            behavioursOn = true;
        }
        if (boss && WildbloodModules.Active(WildbloodModule.Bosses)) Adopted.Aspects.AspectBehaviours.Install(this);
        settled = true;
        Ready = true;
        LootReady = true;
        ReadyElites.Track(this);
        SwingRegistry.Track(this);
    }

    /// <summary>
    /// While taming strips traits, a creature tamed after it settled loses the behaviours its
    /// traits installed; its mutations stay stored.
    /// </summary>
    private void StripTamedTraits()
    {
        bool keepTraits = Plugin.Settings?.Get(WildbloodSettings.Traits.TamedKeepTraits) != false;
        if (!TamedTraits.Stripped(keepTraits, true)) return;
        behavioursOn = false;
        foreach (var behaviour in installed)
            if (behaviour != null) Destroy(behaviour);
        installed.Clear();
    }

    /// <summary>
    /// A tame left at the game's level regains its stored stars, on its first check after loading
    /// or in the frames right after the restore setting turns on. Its health keeps its share of the
    /// bar; its mutations are untouched.
    /// </summary>
    private void RestoreParkedStars()
    {
        bool due = StarRestoreBatch.Due(Time.frameCount);
        if (!StarRestoreBatch.SettingOn || (restoreChecked && !due)) return;
        restoreChecked = true;
        var zdo = View.GetZDO();
        var set = RuleState.Active;
        bool creatureStars = WildbloodModules.Active(WildbloodModule.Stars) && set.StarMode == StarMode.Wildblood;
        var restore = TamedStars.ParkedRestore(true, creatureStars, Creature.IsTamed(), Creature.IsBoss(),
            KeepsNativeLevel, TamedStars.KeepsBirthLevel(source), TraitStore.IsResolved(zdo), Creature.GetLevel(),
            TraitKeys.Int(zdo, TraitKeys.Stars), zdo.GetInt(TameGameLevel.Key), TameGameLevel.Marked(zdo));
        if (!restore.Apply) return;
        float share = TamedStars.HealthFraction(Creature.GetHealth(), Creature.GetMaxHealth());
        Creature.m_level = restore.Level;
        zdo.Set(ZDOVars.s_level, restore.Level);
        TameGameLevel.Clear(zdo);
        Traits = WithStars(Traits, StarMath.StarsOfLevel(restore.Level));
        TraitStore.Save(zdo, Traits);
        SwingSpeedFactor = StatMath.SwingSpeed(Rules, Traits);
        ApplySpeed();
        StarLook.Apply(Creature, Traits.Stars);
        transform.localScale = baseScale;
        StatApplier.ApplySize(Creature, Rules, Traits);
        StatApplier.ApplyHealth(Creature, Rules, Traits, false);
        Creature.SetHealth(Creature.GetMaxHealth() * share);
        StarRestoreBatch.Count();
    }

    /// <summary>Where the creature came from, as stored on its object; a natural spawn stores nothing.</summary>
    private static SpawnSource SourceOf(ZDO zdo)
    {
        int stored = zdo.GetInt(TraitKeys.Source, (int)SpawnSource.Natural);
        return Enum.IsDefined(typeof(SpawnSource), stored) ? (SpawnSource)stored : SpawnSource.Unknown;
    }

    /// <summary>Each star count's weight multiplied by the boost once per star.</summary>
    private static float[] Boosted(float[] weights, float boost) =>
        (weights ?? Array.Empty<float>()).Select((weight, stars) => weight * Mathf.Pow(Mathf.Max(0f, boost), stars)).ToArray();

    /// <summary>A by-tier row's entry; past the end the last entry repeats, an empty row reads 1.</summary>
    private static float At(float[] row, int tier) =>
        row == null || row.Length == 0 ? 1f : row[Mathf.Clamp(tier, 0, row.Length - 1)];

    private static CreatureTraits WithStars(CreatureTraits traits, int stars) => new(stars, traits.Mask)
    {
        Aspect = traits.Aspect, ExtraAspects = traits.ExtraAspects, PhantomCopy = traits.PhantomCopy,
        Decoy = traits.Decoy, Echo = traits.Echo, Tier = traits.Tier
    };

    /// <summary>
    /// Writes the trait names in front of a creature's name, and keeps the result until the traits,
    /// the name or the language change.
    /// </summary>
    public sealed class NameTag
    {
        private int mask = -1, extras = -1, language = -1;
        private Aspect aspect;
        private string plain, decorated;

        public string Decorate(CreatureTraits traits, string name)
        {
            if (traits == null || !traits.Any) return name;
            if (traits.Mask == mask && traits.ExtraAspects == extras && traits.Aspect == aspect &&
                WildbloodText.LanguageVersion == language && name == plain)
                return decorated;
            mask = traits.Mask; extras = traits.ExtraAspects; aspect = traits.Aspect;
            language = WildbloodText.LanguageVersion; plain = name;
            var words = new StringBuilder();
            foreach (var worn in traits.Aspects()) Append(words, WildbloodText.Text(WildbloodTextKeys.AspectName(worn)));
            foreach (var mutation in traits.Active()) Append(words, WildbloodText.Text(WildbloodTextKeys.MutationName(mutation)));
            decorated = words.Length == 0 ? name : WildbloodText.Format(WildbloodTextKeys.NameFormat, words.ToString(), name);
            return decorated;
        }

        private static void Append(StringBuilder words, string word)
        {
            if (string.IsNullOrWhiteSpace(word)) return;
            if (words.Length > 0) words.Append(' ');
            words.Append(word.Trim());
        }
    }

    /// <summary>
    /// Sets its walk and run speeds to its prefab's times its stars' and mutations' move speed; a
    /// Devouring creature is slower by its slow per 100 health for each 100 health it has devoured.
    /// </summary>
    public void ApplySpeed()
    {
        float factor = StatMath.MoveSpeed(Rules, Traits);
        if (Traits.Has(Mutation.Devouring) && View != null && View.IsValid())
            factor *= Mathf.Max(0f, 1f - Enhance.Magnitude(Rules, Traits, Mutation.Devouring, "slow per 100 health") / 100f * TraitStore.GetDevouredHealth(View.GetZDO()) / 100f);
        Creature.m_walkSpeed = baseWalk * factor;
        Creature.m_runSpeed = baseRun * factor;
        Creature.m_speed = baseSpeed * factor;
    }
}
