// Stands in for the game's attacks: Attack (a weapon's attack: melee, area or projectile, with the
// crossbow's reload), Projectile (flies, hits the first valid target near its path) and Aoe (hurts
// what stands in its radius). Hits go to IDestructible.Damage with a HitData.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackRange = 2.5f;
    public float m_attackHeight = 1f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_requiresReload;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 40f;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public Character m_target;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Prepares the attack; a weapon that needs reloading only fires when loaded.</summary>
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        // Only the reload is checked in this stub; the game's Start also checks that the attacker
        // has the stamina for the attack and starts the attack animation, and it returns false
        // when those checks fail.
        if (m_requiresReload && character is Player player && !player.IsWeaponLoaded()) return false;
        return true;
    }

    public void OnAttackTrigger(Character target)
    {
        m_target = target;
        switch (m_attackType)
        {
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile: ProjectileAttackTriggered(); break;
            case AttackType.None: break;
            default: DoMeleeAttack(); break;
        }
        if (m_requiresReload && m_character is Player player) player.SetWeaponLoaded(null);
    }

    public HitData MakeHit(Vector3 point, Vector3 dir)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.m_shared.m_damages,
            m_point = point,
            m_dir = dir,
            m_pushForce = 10f * m_forceMultiplier,
            m_staggerMultiplier = m_staggerMultiplier,
            m_dodgeable = true,
            m_blockable = true,
            m_skill = m_weapon.m_shared.m_skillType,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        hit.m_damage.Modify(m_damageMultiplier);
        // A wild creature hits harder for each player near it, by the game's damage share per player.
        if (!m_character.IsPlayer() && !m_character.IsTamed() && Game.instance != null)
            hit.m_damage.Modify(1f + (Game.instance.GetPlayerDifficulty(m_character.transform.position) - 1) * Game.instance.m_damageScalePerPlayer);
        hit.SetAttacker(m_character);
        return hit;
    }

    private IEnumerable<IDestructible> InReach(float range)
        => UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .OfType<IDestructible>()
            .Where(d => d is MonoBehaviour m && m.gameObject != m_character.gameObject &&
                        Vector3.Distance(m.transform.position, m_character.transform.position) <= range + (d is Character c ? c.GetRadius() : 0.5f))
            .Where(d => d is not Character c || CanHurt(m_character, c) || c == m_target);

    /// <summary>Players may hurt any creature that is not theirs; creatures hurt their enemies.</summary>
    public static bool CanHurt(Character attacker, Character victim)
        => victim != null && attacker != null && victim != attacker && !victim.IsDead() &&
           (attacker.IsPlayer() ? !victim.IsPlayer() && !victim.IsTamed() : BaseAI.IsEnemy(attacker, victim));

    /// <summary>Hits the target, or the nearest thing in reach.</summary>
    public void DoMeleeAttack()
    {
        // This stub hits one object at most: the target if it is in reach, or else the nearest
        // thing. The game's melee attack instead sweeps an area in front of the attacker and can
        // hit several objects in one swing.
        IDestructible victim = m_target != null && InReach(m_attackRange).Contains(m_target) ? m_target
            : InReach(m_attackRange).OrderBy(d => Vector3.Distance(((MonoBehaviour)d).transform.position, m_character.transform.position)).FirstOrDefault();
        if (victim == null) return;
        Transform at = ((MonoBehaviour)victim).transform;
        victim.Damage(MakeHit(at.position + Vector3.up, (at.position - m_character.transform.position).normalized));
    }

    /// <summary>Hits every enemy in reach.</summary>
    public void DoAreaAttack()
    {
        foreach (IDestructible victim in InReach(m_attackRange).Where(d => d is Character).ToList())
        {
            Transform at = ((MonoBehaviour)victim).transform;
            victim.Damage(MakeHit(at.position + Vector3.up, (at.position - m_character.transform.position).normalized));
        }
    }

    public void ProjectileAttackTriggered()
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        if (m_attackProjectile == null) return;
        GameObject go = UnityEngine.Object.Instantiate<GameObject>(m_attackProjectile, spawnPoint, Quaternion.identity);
        go.GetComponent<Projectile>()?.Setup(m_character, aimDir * m_projectileVel, 10f, MakeHit(spawnPoint, aimDir), m_weapon, null);
    }

    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.GetCenterPoint() + m_character.transform.forward * 0.5f;
        aimDir = m_target != null ? (m_target.GetCenterPoint() - spawnPoint).normalized : m_character.transform.forward;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_rayRadius = 0.5f;

    [NonSerialized] public Character m_owner;
    [NonSerialized] public Vector3 m_vel;
    [NonSerialized] public HitData m_originalHitData;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] public bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
    }

    public void Update()
    {
        if (m_didHit) return;
        float dt = Time.deltaTime;
        m_ttl -= dt;
        Vector3 from = transform.position, to = from + m_vel * dt;
        transform.position = to;
        // This stub tests only characters against the path, so a projectile never hits a
        // Destructible, a log or the ground, and it flies in a straight line. The game's
        // projectile casts against the colliders along its path and also falls under gravity.
        foreach (Character character in Character.GetAllCharacters().ToList())
        {
            if (character == null || character == m_owner || character.m_collider == null) continue;
            if (DistanceToSegment(character.GetCenterPoint(), from, to) > m_rayRadius + character.GetRadius()) continue;
            OnHit(character.m_collider, character.GetCenterPoint(), false, -m_vel.normalized);
            if (m_didHit) return;
        }
        if (m_ttl <= 0f) { m_didHit = true; ZNetScene.instance.Destroy(gameObject); }
    }

    private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector3.Dot(point - a, ab) / ab.sqrMagnitude);
        return Vector3.Distance(point, a + ab * t);
    }

    public bool IsValidTarget(IDestructible destr)
    {
        if (destr is Character character)
        {
            if (character == m_owner || character.IsDead()) return false;
            if (m_owner != null && !Attack.CanHurt(m_owner, character)) return false;
        }
        return true;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        IDestructible destr = collider != null ? collider.gameObject.GetComponentInParent<IDestructible>() : null;
        if (destr == null || !IsValidTarget(destr)) return;
        m_didHit = true;
        HitData hit = m_originalHitData.Clone();
        hit.m_point = hitPoint;
        hit.m_dir = m_vel.normalized;
        hit.m_ranged = true;
        destr.Damage(hit);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public HitData.DamageTypes m_damage;

    [NonSerialized] public Character m_owner;
    [NonSerialized] public float m_hitTimer;

    public void Setup(Character owner) => m_owner = owner;

    public void Update()
    {
        float dt = Time.deltaTime;
        m_ttl -= dt;
        m_hitTimer -= dt;
        if (m_hitTimer <= 0f)
        {
            m_hitTimer = m_hitInterval;
            foreach (Character character in Character.GetAllCharacters().ToList())
            {
                if (character == null || character.m_collider == null || Vector3.Distance(character.transform.position, transform.position) > m_radius) continue;
                if (!ShouldHit(character.m_collider)) continue;
                var hit = new HitData { m_damage = m_damage, m_point = character.GetCenterPoint(), m_dir = (character.transform.position - transform.position).normalized };
                hit.SetAttacker(m_owner);
                character.Damage(hit);
            }
        }
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    public bool ShouldHit(Collider collider)
    {
        Character character = collider.gameObject.GetComponentInParent<Character>();
        return character != null && !character.IsDead() && (m_owner == null || Attack.CanHurt(m_owner, character));
    }
}
