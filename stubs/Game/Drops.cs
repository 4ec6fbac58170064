// Stands in for the game's loot and remains: CharacterDrop (a creature's drop rows, the drop list
// rolled on death with level multipliers and the pseudo-random counters), DropTable (weighted item
// table), DropOnDestroyed, Destructible and TreeLog (objects that drop their table when destroyed),
// Ragdoll (corpse that may carry the drops and drops them when it goes), EffectList and LevelEffects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
        public bool m_levelMultiplierNotAmount;
    }

    /// <summary>Per drop row (prefab hash plus chance) counters that even out low-chance drops.</summary>
    public static Dictionary<int, int> s_pseudoCounter = new Dictionary<int, int>();

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();

    [NonSerialized] public Character m_character;
    [NonSerialized] public bool m_dropsEnabled = true;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        List<KeyValuePair<GameObject, int>> drops = GenerateDropList();
        DropItems(drops, m_character.GetCenterPoint() + transform.TransformDirection(m_spawnOffset), 0.5f);
    }

    /// <summary>
    /// Rolls each row: the chance and the amount grow with the creature's level (2^(level-1)), a
    /// chance of 0.3 or less uses the row's counter instead of a plain roll unless the world turned
    /// the counters off, and amounts are scaled by the resource rate unless the row says not to.
    /// </summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> result = new List<KeyValuePair<GameObject, int>>();
        int levelMultiplier = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        bool counters = ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.PseudoCounterOff);
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_chance;
            if (drop.m_levelMultiplier && !drop.m_levelMultiplierNotAmount) chance *= levelMultiplier;
            int key = drop.m_prefab.name.GetStableHashCode() + (int)(chance * 1000f);
            bool pseudo = counters && chance > 0f && chance <= 0.3f;
            bool hit = false;
            if (pseudo)
            {
                int counter = 0;
                if (!s_pseudoCounter.TryGetValue(key, out counter)) counter = UnityEngine.Random.Range(0, (int)(1f / chance * 2f));
                hit = counter <= 0;
                s_pseudoCounter[key] = hit ? UnityEngine.Random.Range(0, (int)(1f / chance * 2f) + 2) : counter - 1;
            }
            if (hit || (!pseudo && UnityEngine.Random.value <= chance))
            {
                bool scale = !drop.m_dontScale;
                int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
                if (drop.m_onePerPlayer) amount = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 1;
                if (!drop.m_levelMultiplierNotAmount && drop.m_levelMultiplier) amount *= levelMultiplier;
                if (scale) amount = Mathf.RoundToInt(amount * Game.m_resourceRate);
                if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return result;
    }

    /// <summary>Spawns the listed items around a point, in stacks as large as each item allows.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            if (drop.Key == null) continue;
            int remaining = drop.Value;
            while (remaining > 0)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = Instantiate<GameObject>(drop.Key, centerPos + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                ItemDrop item = go.GetComponent<ItemDrop>();
                int stack = 1;
                if (item != null)
                {
                    stack = Mathf.Max(1, Mathf.Min(remaining, item.m_itemData.m_shared.m_maxStackSize));
                    item.m_itemData.m_stack = stack;
                    ItemDrop.OnCreateNew(go);
                }
                remaining -= stack;
            }
        }
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable Clone()
    {
        var copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty() => m_drops.Count == 0;

    /// <summary>A call of its own, as the game's is, so a patch on it runs.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    /// <summary>Picks rows by weight; each picked row gives a stack of its prefab.</summary>
    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var rows = new List<DropData>(m_drops);
        for (int i = 0; i < amount && rows.Count > 0; i++)
        {
            float total = rows.Sum(r => r.m_weight);
            float roll = UnityEngine.Random.Range(0f, total);
            DropData pick = rows[rows.Count - 1];
            foreach (DropData row in rows) { if (roll <= row.m_weight) { pick = row; break; } roll -= row.m_weight; }
            int stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            for (int n = 0; n < stack; n++) result.Add(pick.m_item);
            if (m_oneOfEach) rows.Remove(pick);
        }
        return result;
    }
}

/// <summary>Drops its table when the object it sits on is destroyed.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public void Awake()
    {
        if (GetComponent<Destructible>() is Destructible destructible) destructible.m_onDestroyed += OnDestroyed;
    }

    public void OnDestroyed()
    {
        Vector3 center = transform.position + Vector3.up * m_spawnYOffset;
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
            ItemDrop.OnCreateNew(Instantiate<GameObject>(item, center + new Vector3(offset.x, 0f, offset.y), Quaternion.identity));
        }
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public GameObject m_spawnWhenDestroyed;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Action m_onDestroyed;
    [NonSerialized] public bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_destroyed) return;
        // This stub does not check tool tier or the object's damage modifiers. The game's
        // destructible ignores a hit whose tool tier is below its minimum, and it applies its
        // resistances before lowering health.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - (hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe);
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        m_onDestroyed?.Invoke();
        if (m_spawnWhenDestroyed != null) Instantiate<GameObject>(m_spawnWhenDestroyed, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A felled log: chopped down, it drops its wood table.</summary>
public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public DropTable m_dropWhenDestroyed = new DropTable();

    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Tree;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        // As with Destructible, this stub checks no tool tier or damage modifiers, though the
        // game's log does.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - (hit.GetTotalDamage() + hit.m_damage.m_chop);
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit);
    }

    public void Destroy(HitData hitData)
    {
        // This stub only drops the table. The game's log can also split into smaller logs when it
        // is destroyed.
        Vector3 center = transform.position;
        foreach (GameObject item in m_dropWhenDestroyed.GetDropList())
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * 1f;
            ItemDrop.OnCreateNew(Instantiate<GameObject>(item, center + new Vector3(offset.x, 0.5f, offset.y), Quaternion.identity));
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>A corpse; when set up with the creature's drops it drops them as it goes.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 2f;
    public bool m_dropItems = true;
    public EffectList m_removeEffect = new EffectList();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public List<KeyValuePair<GameObject, int>> m_drops;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Invoke("DestroyNow", m_ttl);
    }

    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("Hue", hue); zdo.Set("Saturation", saturation); zdo.Set("Value", value);
        if (characterDrop != null && m_dropItems && characterDrop.m_dropsEnabled)
        {
            m_drops = characterDrop.GenerateDropList();
            characterDrop.SetDropsEnabled(false);
        }
    }

    /// <summary>
    /// This stub returns the root position. The game's ragdoll averages the positions of its body
    /// parts, which lie away from the root once the corpse has fallen.
    /// </summary>
    public Vector3 GetAverageBodyPosition() => transform.position;

    public void DestroyNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 center = GetAverageBodyPosition();
        m_removeEffect.Create(center, Quaternion.identity);
        if (m_drops != null) CharacterDrop.DropItems(m_drops, center + Vector3.up * 0.75f, 0.5f);
        m_drops = null;
        ZNetScene.instance.Destroy(gameObject);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e != null && e.m_enabled && e.m_prefab != null);

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate<GameObject>(effect.m_prefab, basePos, baseRot);
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>The look of a creature's star level (hue, saturation, value and scale per level).</summary>
public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;

    [NonSerialized] public int m_shownLevel = 1;
    /// <summary>The colour shift the body is shown with.</summary>
    [NonSerialized] public float m_hue, m_saturation, m_value;

    public void Start()
    {
        if (m_character == null) m_character = GetComponentInParent<Character>();
        if (m_character != null) SetupLevelVisualization(m_character.GetLevel());
    }

    public void SetupLevelVisualization(int level)
    {
        m_shownLevel = level;
        if (level <= 1 || m_levelSetups.Count == 0) return;
        LevelSetup setup = m_levelSetups[Mathf.Min(level - 2, m_levelSetups.Count - 1)];
        if (setup.m_enableObject != null) setup.m_enableObject.SetActive(true);
        // This stub only stores the colour shift and never applies it or the emissive colour to
        // the body's materials, as the game's level effects do. Only the scale and the enabled
        // object change what is seen.
        GetColorChanges(out m_hue, out m_saturation, out m_value);
        transform.localScale = Vector3.one * setup.m_scale;
    }

    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        hue = saturation = value = 0f;
        if (m_shownLevel <= 1 || m_levelSetups.Count == 0) return;
        LevelSetup setup = m_levelSetups[Mathf.Min(m_shownLevel - 2, m_levelSetups.Count - 1)];
        hue = setup.m_hue; saturation = setup.m_saturation; value = setup.m_value;
    }
}
