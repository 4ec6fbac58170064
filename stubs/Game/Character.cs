// Stands in for the game's creatures: Character (health in its ZDO, damage RPC, death with ragdoll,
// drops and the defeat key), the damage interface (IDestructible, DestructibleType), HitData with
// its damage types and resistances, status effects (SEMan, StatusEffect, SE_Stats) and Skills.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing, Ride, All = 999 }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, AD, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public short m_weakSpot = -1;
    public int m_variant;
    public int m_toolTier;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public ZDOID m_attacker = ZDOID.None;

    public HitData Clone() => (HitData)MemberwiseClone();
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
        => m_attacker = attacker && attacker.m_nview && attacker.m_nview.IsValid() ? attacker.GetZDOID() : ZDOID.None;

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    private static float Factor(DamageModifier mod) => mod switch
    {
        DamageModifier.Resistant => 0.5f,
        DamageModifier.VeryResistant => 0.25f,
        DamageModifier.SlightlyResistant => 0.75f,
        DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f,
        DamageModifier.SlightlyWeak => 1.25f,
        DamageModifier.Immune => 0f,
        _ => 1f
    };

    /// <summary>Scales each damage type by the modifier for it; reports the modifier of the largest one.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        DamageModifier significant = DamageModifier.Normal;
        float largest = 0f;
        void One(ref float value, DamageModifier mod)
        {
            if (value > largest) { largest = value; significant = mod; }
            value *= Factor(mod);
        }
        One(ref m_damage.m_blunt, modifiers.m_blunt); One(ref m_damage.m_slash, modifiers.m_slash);
        One(ref m_damage.m_pierce, modifiers.m_pierce); One(ref m_damage.m_chop, modifiers.m_chop);
        One(ref m_damage.m_pickaxe, modifiers.m_pickaxe); One(ref m_damage.m_fire, modifiers.m_fire);
        One(ref m_damage.m_frost, modifiers.m_frost); One(ref m_damage.m_lightning, modifiers.m_lightning);
        One(ref m_damage.m_poison, modifiers.m_poison); One(ref m_damage.m_spirit, modifiers.m_spirit);
        significantModifier = significant;
    }

    /// <summary>Armor takes off physical damage: half of it up to twice the armor, then the armor value.</summary>
    public void ApplyArmor(float armor)
    {
        // Armor here reduces only blunt, slash and pierce, by the ratio found from their sum. The
        // game applies the same curve to elemental and spirit damage too. For example, 10 physical
        // against armor 10 gives 10·10/40 = 2.5, a factor of 0.25, while 10 fire passes unchanged.
        float physical = m_damage.GetTotalPhysicalDamage();
        if (physical <= 0f || armor <= 0f) return;
        float after = physical < armor * 2f ? physical * physical / (armor * 4f) : physical - armor;
        float factor = after / physical;
        m_damage.m_blunt *= factor; m_damage.m_slash *= factor; m_damage.m_pierce *= factor;
    }

    public void Serialize(ZPackage pkg)
    {
        var d = m_damage;
        foreach (float f in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(f);
        pkg.Write((int)m_hitType); pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus);
        pkg.Write(m_staggerMultiplier); pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged); pkg.Write((int)m_weakSpot);
        pkg.Write(m_variant); pkg.Write(m_toolTier); pkg.Write((int)m_skill); pkg.Write(m_skillLevel); pkg.Write(m_attacker);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_hitType = (HitType)pkg.ReadInt(); m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_pushForce = pkg.ReadSingle();
        m_backstabBonus = pkg.ReadSingle(); m_staggerMultiplier = pkg.ReadSingle(); m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool();
        m_ranged = pkg.ReadBool(); m_weakSpot = (short)pkg.ReadInt(); m_variant = pkg.ReadInt(); m_toolTier = pkg.ReadInt();
        m_skill = (Skills.SkillType)pkg.ReadInt(); m_skillLevel = pkg.ReadSingle(); m_attacker = pkg.ReadZDOID();
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    [NonSerialized] public float m_time;
    [NonSerialized] public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public StatusEffect Clone() => (StatusEffect)Instantiate(this);
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    /// <summary>Stamina is not modelled here; the multiplier is only held.</summary>
    public float m_staminaRegenMultiplier = 1f;
    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
}

/// <summary>The status effects on one character, ticked by the character's Update.</summary>
public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;

    public SEMan(Character character, ZNetView nview) { m_character = character; }

    /// <summary>
    /// The itemLevel and skillLevel arguments are ignored in this stub. The game hands them to the
    /// new effect so it can scale. A second add of an effect by the same name only resets its time
    /// when asked, and returns the one already held.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null) { if (resetTime) existing.m_time = 0f; return existing; }
        StatusEffect copy = statusEffect.Clone();
        copy.name = statusEffect.name;
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
        => AddStatusEffect(ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null, resetTime, itemLevel, skillLevel);

    public bool RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToList()) effect.UpdateStatusEffect(dt);
        m_statusEffects.RemoveAll(s => s.IsDone());
    }

    public void ModifySpeed(float baseSpeed, ref float speed)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed);
    }
}

/// <summary>
/// A living creature or player. Health and level live in its ZDO; hits arrive through the
/// "RPC_Damage" RPC at the owner, then ApplyDamage -> CheckDeath -> OnDeath.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_runSpeed = 7f;
    public float m_speed = 4f;
    public float m_staggerDamageFactor = 0.5f;
    public float m_radius = 0.5f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public BaseAI m_baseAI;
    [NonSerialized] public Collider m_collider;
    [NonSerialized] public SEMan m_seman;
    [NonSerialized] public HitData m_lastHit;
    [NonSerialized] public int m_level = 1;
    [NonSerialized] public bool m_dead;
    [NonSerialized] public float m_staggerDamage;
    [NonSerialized] public Vector3 m_pushForce;
    [NonSerialized] public Vector3 m_currentVel;
    [NonSerialized] public Vector3 m_bodyVel;
    [NonSerialized] public bool m_crouch;
    [NonSerialized] public bool m_teleporting;
    [NonSerialized] public Vector3 m_moveDir;
    [NonSerialized] public Action m_onDeath;
    [NonSerialized] public Action<float, Character> m_onDamaged;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_collider = GetComponent<Collider>();
        if (m_collider != null && m_collider.material == null) m_collider.material = new PhysicsMaterial();
        m_seman = new SEMan(this, m_nview);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
        m_nview.Register<float>("RPC_Heal", RPC_Heal);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
    }

    public virtual void Start() { }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || IsDead()) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateMotion(dt);
        if (m_nview.IsOwner()) CheckDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;
    public static bool InInterior(Vector3 position) => position.y > 3000f;
    public bool InInterior() => InInterior(transform.position);

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public DestructibleType GetDestructibleType() => DestructibleType.Character;
    public BaseAI GetBaseAI() => m_baseAI;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * GetRadius() * transform.localScale.y;
    public float GetRadius() => m_radius * transform.localScale.x;
    /// <summary>
    /// Every character counts as grounded in this stub, unlike the game, which tracks ground
    /// contact from its physics.
    /// </summary>
    public bool IsOnGround() => true;
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual bool IsDead() => m_dead;
    public bool IsTeleporting() => m_teleporting;
    public virtual bool IsCrouching() => m_crouch;
    public bool IsTamed() => GetComponent<Tameable>() is Tameable tame && tame.IsTamed();
    public virtual string GetHoverName() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    public float GetNoiseRange() => IsCrouching() ? 5f : 15f;

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        if (level < 1) return;
        m_level = level;
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects != null) effects.SetupLevelVisualization(level);
    }

    /// <summary>Base health, scaled for the players near a wild creature.</summary>
    public float GetMaxHealthBase()
    {
        if (IsPlayer() || IsTamed() || Game.instance == null) return m_health;
        int players = Game.instance.GetPlayerDifficulty(transform.position);
        return m_health * (1f + (players - 1) * Game.instance.m_healthScalePerPlayer);
    }

    public virtual void SetupMaxHealth()
    {
        float health = GetMaxHealthBase() * (IsPlayer() ? 1f : Mathf.Max(1, GetLevel()));
        SetMaxHealth(health);
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health) : m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : m_health;
    public float GetHealthPercentage() => GetHealth() / Mathf.Max(1f, GetMaxHealth());

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Min(Mathf.Max(health, 0f), GetMaxHealth()));
    }

    /// <summary>
    /// The showText argument is ignored here, so no heal text appears, unlike the game. The heal
    /// still reaches the owner through the RPC.
    /// </summary>
    public void Heal(float hp, bool showText = true) { if (hp > 0f) m_nview.InvokeRPC("RPC_Heal", hp); }
    public void RPC_Heal(long sender, float hp) { if (m_nview.IsOwner() && !IsDead()) SetHealth(GetHealth() + hp); }

    /// <summary>
    /// Here the weak spot is just the index handed back. The next method ignores it and always
    /// returns the character's own modifiers, while the game looks up the weak spot's own modifiers
    /// when one is hit.
    /// </summary>
    public short GetWeakSpot(short index) => index;
    public HitData.DamageModifiers GetDamageModifiers(short weakSpot = -1) => m_damageModifiers;
    public virtual float GetBodyArmor() => 0f;

    /// <summary>Hits go to the creature's owner through its view.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting()) return;
        Character attacker = hit.GetAttacker();
        if (attacker == this) return;
        if (hit.m_dodgeable && this is Player player && player.IsDodgeInvincible()) return;
        if (this is Humanoid humanoid) humanoid.BlockAttack(hit, attacker);
        m_lastHit = hit;
        hit.ApplyResistance(GetDamageModifiers(GetWeakSpot(hit.m_weakSpot)), out HitData.DamageModifier mod);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        if (AddStaggerDamage(hit.GetTotalDamage() * hit.m_staggerMultiplier, hit)) m_nview.InvokeRPC("RPC_Stagger", hit.m_dir);
        if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce);
        ApplyDamage(hit, true, true, mod);
        if (m_baseAI != null && attacker != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
    }

    public virtual void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead() || IsTeleporting()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0.1f) return;
        SetHealth(GetHealth() - total);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        CheckDeath();
    }

    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    /// <summary>The ragdoll takes the drops when it can; the defeat key is set; the object goes.</summary>
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        GameObject[] effects = m_deathEffects.Create(transform.position, transform.rotation, transform);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        foreach (GameObject effect in effects)
        {
            Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
            if (ragdoll == null) continue;
            LevelEffects level = GetComponentInChildren<LevelEffects>();
            float hue = 0f, saturation = 0f, value = 0f;
            if (level != null) level.GetColorChanges(out hue, out saturation, out value);
            ragdoll.Setup(m_bodyVel, hue, saturation, value, drop);
            OnRagdollCreated(ragdoll);
        }
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }

    public virtual void OnRagdollCreated(Ragdoll ragdoll) { }

    public virtual bool AddStaggerDamage(float damage, HitData hit)
    {
        if (damage <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetMaxHealth() * m_staggerDamageFactor) return false;
        m_staggerDamage = 0f;
        return true;
    }

    public void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        if (IsDead()) return;
        m_baseAI?.SetStaggered(1f);
    }

    public void ApplyPushback(HitData hit) => ApplyPushback(hit.m_dir, hit.m_pushForce);

    public void ApplyPushback(Vector3 dir, float pushForce)
    {
        if (pushForce == 0f || dir == Vector3.zero) return;
        Vector3 velocity = dir.normalized * pushForce;
        velocity.y = 0f;
        AddPushbackForce(ref velocity);
    }

    public void AddPushbackForce(ref Vector3 velocity) => m_pushForce = velocity;

    /// <summary>
    /// The body friction and slippery-surface steps are empty in this stub. Surfaces never change
    /// how a character slides, unlike the game, which adjusts the collider's friction and carries
    /// momentum on slippery ground.
    /// </summary>
    public void UpdateBodyFriction() { }

    public void ApplySlippery(ref Vector3 currentVel, Vector3 bodyVel) { }

    /// <summary>Moves the body a step: pushback decays, the wanted move direction is followed.</summary>
    public void UpdateMotion(float dt)
    {
        UpdateBodyFriction();
        float speed = m_speed;
        m_seman.ModifySpeed(m_speed, ref speed);
        Vector3 wanted = m_moveDir * Mathf.Max(0f, speed);
        ApplySlippery(ref wanted, m_bodyVel);
        m_currentVel = wanted;
        m_bodyVel = m_currentVel + m_pushForce;
        m_pushForce = m_pushForce * Mathf.Max(0f, 1f - dt * 5f);
        if (m_bodyVel.sqrMagnitude > 0.0001f)
        {
            transform.position += m_bodyVel * dt;
            if (m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
        }
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
}
