// Stands in for the game's creature AI and husbandry: BaseAI (enemy search, idle wander, move, near-hit alert),
// MonsterAI (target update, attack, follow, sleep, despawn by day), Tameable (tamed flag, follow,
// summon distance), Procreation (tamed pairs breed offspring or eggs), EggGrow and Growup
// (eggs and young grow into adults that keep the parent's level).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public float m_hearRange = 9999f;
    public float m_randomMoveRange = 4f;
    public float m_attackRange = 2f;

    [NonSerialized] public Character m_character;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public bool m_alerted;
    [NonSerialized] public float m_staggerTimer;
    [NonSerialized] public Vector3 m_randomMoveTarget;
    [NonSerialized] public float m_randomMoveTimer;
    [NonSerialized] public Vector3 m_spawnPoint;

    public virtual void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<Vector3, float, ZDOID>("OnNearProjectileHit", RPC_OnNearProjectileHit);
    }

    /// <summary>A hit (or a call) near the creature alerts it when it stands within the range of the point.</summary>
    public virtual void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        if (m_nview.IsOwner() && Vector3.Distance(center, transform.position) <= range) m_alerted = true;
    }

    public virtual void OnDestroy() => s_instances.Remove(this);

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        float dt = Time.deltaTime;
        if (m_staggerTimer > 0f) { m_staggerTimer -= dt; m_character.SetMoveDir(Vector3.zero); return; }
        UpdateAI(dt);
    }

    public static List<BaseAI> GetAllInstances() => s_instances;

    public virtual bool UpdateAI(float dt) => m_nview.IsValid() && m_nview.IsOwner();

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayerSide = a.IsPlayer() || a.IsTamed(), bPlayerSide = b.IsPlayer() || b.IsTamed();
        if (aPlayerSide && bPlayerSide) return false;
        if (aPlayerSide != bPlayerSide)
        {
            Character wild = aPlayerSide ? b : a;
            return wild.m_faction != Character.Faction.AnimalsVeg || wild.GetBaseAI() is BaseAI ai && ai.m_alerted;
        }
        return a.m_faction != b.m_faction && a.m_faction != Character.Faction.AnimalsVeg && b.m_faction != Character.Faction.AnimalsVeg;
    }

    /// <summary>The nearest living enemy within view range.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(m_character, other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < bestDistance) { best = other; bestDistance = distance; }
        }
        return best;
    }

    public virtual Character GetTargetCreature() => null;
    /// <summary>
    /// Every target counts as reachable in this stub, unlike the game, whose BaseAI asks the
    /// pathfinder. Callers that branch on this never see an unreachable point.
    /// </summary>
    public bool HavePath(Vector3 target) => true;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public void SetStaggered(float seconds) => m_staggerTimer = seconds;
    public virtual void OnDamaged(float damage, Character attacker) => m_alerted = true;

    /// <summary>Walks toward a point; true once within the given distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // The creature steps straight toward the point on flat ground, with no pathfinding or
        // obstacle avoidance as in the game's BaseAI. A point behind a wall is walked into, not
        // around. The step is half speed when walking and full speed when running.
        Vector3 d = point - transform.position; d.y = 0f;
        if (d.magnitude <= dist) { m_character.SetMoveDir(Vector3.zero); return true; }
        m_character.SetMoveDir(d.normalized * (run ? 1f : 0.5f));
        return false;
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);

    /// <summary>Wanders to random points near where the creature spawned.</summary>
    public void IdleMovement(float dt)
    {
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = UnityEngine.Random.Range(5f, 10f);
            Vector2 offset = UnityEngine.Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }
}

public class MonsterAI : BaseAI
{
    public bool m_despawnInDay;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;

    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public GameObject m_follow;
    [NonSerialized] public float m_updateTargetTimer;

    public override Character GetTargetCreature() => m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
    public bool IsSleeping() => m_sleeping;
    public bool DespawnInDay() => m_despawnInDay;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (DespawnInDay() && EnvMan.IsDay() && m_targetCreature == null)
        {
            ZNetScene.instance.Destroy(gameObject);
            return true;
        }
        if (IsSleeping()) { Sleep(); return true; }
        Humanoid humanoid = m_character as Humanoid;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature != null && (canSeeTarget || canHearTarget))
        {
            if (MoveTo(dt, m_targetCreature.transform.position, m_attackRange, true) && humanoid != null)
                humanoid.StartAttack(m_targetCreature, false);
            return true;
        }
        if (m_follow != null) { MoveTo(dt, m_follow.transform.position, 3f, false); return true; }
        IdleMovement(dt);
        return true;
    }

    /// <summary>Looks for an enemy every two seconds and keeps the current one while it is valid.</summary>
    public bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy != null) m_targetCreature = enemy;
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null) return false;
        float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
        canSeeTarget = distance <= m_viewRange * (m_targetCreature is Player player ? player.GetStealthFactor() : 1f);
        canHearTarget = distance <= m_targetCreature.GetNoiseRange();
        if (canSeeTarget || canHearTarget) m_alerted = true;
        return true;
    }

    /// <summary>A sleeping creature wakes when an enemy comes within its wake-up range.</summary>
    public void Sleep()
    {
        Character enemy = FindEnemy();
        if (enemy != null && Vector3.Distance(enemy.transform.position, transform.position) < m_wakeupRange) Wakeup();
    }

    public void Wakeup() => m_sleeping = false;

    /// <summary>Alerted by a near hit, a creature without a target takes the attacker as its own.</summary>
    public override void RPC_OnNearProjectileHit(long sender, Vector3 center, float range, ZDOID attacker)
    {
        base.RPC_OnNearProjectileHit(sender, center, range, attacker);
        if (m_alerted && m_targetCreature == null && ZNetScene.instance.FindInstance(attacker) is GameObject go) m_targetCreature = go.GetComponent<Character>();
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        if (attacker != null && IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public ItemDrop m_saddleItem;
    public float m_unsummonDistance;
    public bool m_commandable = true;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_character;
    [NonSerialized] public MonsterAI m_monsterAI;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateSummon();
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        if (m_monsterAI != null) { m_monsterAI.m_targetCreature = null; m_monsterAI.SetAlerted(false); }
    }

    /// <summary>A tamed follower that falls too far behind its player is sent home.</summary>
    public void UpdateSummon()
    {
        if (m_unsummonDistance <= 0f || m_monsterAI == null || m_monsterAI.GetFollowTarget() is not GameObject follow || !follow) return;
        if (Vector3.Distance(follow.transform.position, transform.position) > m_unsummonDistance) m_monsterAI.SetFollowTarget(null);
    }

    /// <summary>
    /// The hold and alt arguments are ignored here. The game's Tameable refuses a held press and
    /// uses alt to rename the creature. In this stub every press by a tamed, commandable creature
    /// toggles following the user.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!IsTamed() || !m_commandable || m_monsterAI == null) return false;
        m_monsterAI.SetFollowTarget(m_monsterAI.GetFollowTarget() == null ? user.gameObject : null);
        return true;
    }
}

/// <summary>Tamed creatures with a partner near gain love points, then bring forth offspring.</summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_character;
    [NonSerialized] public Tameable m_tameable;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        InvokeRepeating("Procreate", UnityEngine.Random.Range(m_updateInterval, m_updateInterval * 2f), m_updateInterval);
    }

    public bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    public bool ReadyForProcreation() => m_character != null && !m_character.IsDead() && m_tameable != null && m_tameable.IsTamed();

    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !ReadyForProcreation()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        if (IsPregnant())
        {
            if (now - zdo.GetLong(ZDOVars.s_pregnant) < (long)(m_pregnancyDuration * 1000f)) return;
            zdo.Set(ZDOVars.s_pregnant, 0L);
            GameObject child = Instantiate<GameObject>(m_offspring, transform.position + transform.forward, transform.rotation);
            if (child.GetComponent<Character>() is Character young)
            {
                young.SetLevel(Mathf.Max(1, m_character.GetLevel()));
                child.GetComponent<Tameable>()?.Tame();
            }
            else if (child.GetComponent<ItemDrop>() is ItemDrop egg)
            {
                egg.m_itemData.m_quality = Mathf.Max(1, m_character.GetLevel());
                egg.Save();
            }
            return;
        }
        string prefab = Utils.GetPrefabName(gameObject), offspring = Utils.GetPrefabName(m_offspring);
        int nearby = 0;
        Character partner = null;
        foreach (Character other in Character.GetAllCharacters())
        {
            string name = Utils.GetPrefabName(other.gameObject);
            if (Vector3.Distance(other.transform.position, transform.position) > m_totalCheckRange) continue;
            if (name == prefab || name == offspring) nearby++;
            if (other != m_character && name == prefab && Vector3.Distance(other.transform.position, transform.position) <= m_partnerCheckRange) partner = other;
        }
        if (partner == null || nearby >= m_maxCreatures || UnityEngine.Random.value > m_pregnancyChance) return;
        int love = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
        if (love < m_requiredLovePoints) { zdo.Set(ZDOVars.s_lovePoints, love); return; }
        zdo.Set(ZDOVars.s_lovePoints, 0);
        zdo.Set(ZDOVars.s_pregnant, now);
    }
}

/// <summary>An egg lying in the world hatches into its creature after its grow time.</summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public bool m_tamed = true;
    public float m_updateInterval = 5f;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public ItemDrop m_item;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
        InvokeRepeating("GrowUpdate", m_updateInterval, m_updateInterval);
    }

    /// <summary>
    /// An egg here hatches on time alone, once it lies in a single stack. The game's EggGrow also
    /// needs a nearby heat source and a roof before it grows.
    /// </summary>
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_item.m_itemData.m_stack > 1) return;
        ZDO zdo = m_nview.GetZDO();
        double now = ZNet.instance.GetTimeSeconds();
        float start = zdo.GetFloat(ZDOVars.s_grown, -1f);
        if (start < 0f) { zdo.Set(ZDOVars.s_grown, (float)now); return; }
        if (now - start < m_growTime) return;
        GameObject grown = Instantiate<GameObject>(m_grownPrefab, transform.position, transform.rotation);
        Character creature = grown.GetComponent<Character>();
        if (creature != null) creature.SetLevel(Mathf.Max(1, m_item.m_itemData.m_quality));
        if (m_tamed) grown.GetComponent<Tameable>()?.Tame();
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A young creature becomes its adult prefab after its grow time, keeping level and tameness.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public BaseAI m_baseAI;

    public void Start()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        InvokeRepeating("GrowUpdate", UnityEngine.Random.Range(5f, 10f), 5f);
    }

    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        double now = ZNet.instance.GetTimeSeconds();
        float start = zdo.GetFloat(ZDOVars.s_grown, -1f);
        if (start < 0f) { zdo.Set(ZDOVars.s_grown, (float)now); return; }
        if (now - start < m_growTime) return;
        Character young = GetComponent<Character>();
        GameObject grown = Instantiate<GameObject>(m_grownPrefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (adult != null && young != null) adult.SetLevel(young.GetLevel());
        if (GetComponent<Tameable>() is Tameable tame && tame.IsTamed()) grown.GetComponent<Tameable>()?.Tame();
        ZNetScene.instance.Destroy(gameObject);
    }
}
