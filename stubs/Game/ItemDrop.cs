// Stands in for the game's items: ItemDrop (an item lying in the world, its data kept in its ZDO,
// auto-stacking, timed destruction, pickup), ItemDrop.ItemData with its SharedData, Inventory
// (grid, stacking, byte-exact Save/Load) and ObjectDB (item prefabs and status effects by name).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a dropped item's data in its ZDO under named keys, merges nearby equal drops into one and
/// destroys owned drops an hour after spawn. Inventories write their items one by one after a fixed
/// version, and ObjectDB finds item prefabs by the stable hash of their names.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_armor;
            public float m_blockPower;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public bool m_teleportable = true;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Writes the item: its prefab name, then its own data.</summary>
        public void Save(ZPackage pkg)
        {
            pkg.Write(PrefabName());
            pkg.Write(m_stack);
            pkg.Write(m_durability);
            pkg.Write(m_gridPos);
            pkg.Write(m_equipped);
            pkg.Write(m_quality);
            pkg.Write(m_variant);
            pkg.Write(m_crafterID);
            pkg.Write(m_crafterName);
            pkg.Write(m_customData.Count);
            foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
            pkg.Write(m_worldLevel);
            pkg.Write(m_pickedUp);
        }

        /// <summary>Reads what Save wrote; the prefab and its shared data come from ObjectDB (none when unknown).</summary>
        public void Load(ZPackage pkg)
        {
            m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            if (m_dropPrefab != null) m_shared = m_dropPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            m_stack = pkg.ReadInt();
            m_durability = pkg.ReadSingle();
            m_gridPos = pkg.ReadVector2i();
            m_equipped = pkg.ReadBool();
            m_quality = pkg.ReadInt();
            m_variant = pkg.ReadInt();
            m_crafterID = pkg.ReadLong();
            m_crafterName = pkg.ReadString();
            m_customData = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) m_customData[pkg.ReadString()] = pkg.ReadString();
            m_worldLevel = pkg.ReadInt();
            m_pickedUp = pkg.ReadBool();
        }

        /// <summary>The tooltip text of an item: name, description and its numbers.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            SharedData shared = item.m_shared;
            // Only name, description, stack, weight, quality, armor, block power, total damage and
            // world level go in; the game's tooltip shows many more values.
            var text = new System.Text.StringBuilder(shared.m_name + "\n" + shared.m_description);
            int stack = stackOverride >= 0 ? stackOverride : item.m_stack;
            if (shared.m_maxStackSize > 1) text.Append("\n$item_stack: " + stack + "/" + shared.m_maxStackSize);
            text.Append("\n$item_weight: " + (shared.m_weight * stack).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
            if (shared.m_maxQuality > 1) text.Append("\n$item_quality: " + qualityLevel);
            if (shared.m_armor > 0f) text.Append("\n$item_armor: " + shared.m_armor);
            if (shared.m_blockPower > 0f) text.Append("\n$item_blockpower: " + shared.m_blockPower);
            if (shared.m_damages.GetTotalDamage() + shared.m_damages.m_chop > 0f) text.Append("\n$item_damage: " + (shared.m_damages.GetTotalDamage() + shared.m_damages.m_chop));
            if (worldLevel > 0f) text.Append("\n$item_newgameplusitem " + worldLevel);
            return Localization.instance.Localize(text.ToString());
        }

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);

        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeaponLeft;
        public bool IsEquipable() => IsWeapon() || m_shared.m_itemType is ItemType.Shield or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Tool;
        public string PrefabName() => m_dropPrefab != null ? m_dropPrefab.name : m_shared.m_name;
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    public float m_autoStackRange = 4f;

    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        s_instances.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (ZNetScene.instance != null && m_itemData.m_dropPrefab == null)
            m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        // Every instance of an item shares its prefab's shared data.
        if (m_itemData.m_dropPrefab != null && m_itemData.m_dropPrefab.GetComponent<ItemDrop>() is ItemDrop prefab && prefab != this)
            m_itemData.m_shared = prefab.m_itemData.m_shared;
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_spawnTime, 0L) == 0L) zdo.Set(ZDOVars.s_spawnTime, NowTicks());
        if (zdo.GetInt(ZDOVars.s_stack, 0) > 0) Load(); else if (m_nview.IsOwner()) Save();
    }

    public void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        AutoStackItems();
        InvokeRepeating("TimedDestruction", 60f, 60f);
    }

    public void OnDestroy() => s_instances.Remove(this);

    /// <summary>
    /// Time here is milliseconds of ZNet time plus one, so a stored zero means unset; the game
    /// stores spawn time as DateTime ticks.
    /// </summary>
    private static long NowTicks() => (long)((ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0) * 1000.0) + 1L;

    public float GetTimeSinceSpawned()
        => m_nview == null || !m_nview.IsValid() ? 0f : (NowTicks() - m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, NowTicks())) / 1000f;

    /// <summary>Merges nearby drops of the same item into this one, up to the stack size.</summary>
    public void AutoStackItems()
    {
        if (m_itemData.m_shared.m_maxStackSize <= 1 || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize) return;
        foreach (GameObject near in s_instances.Where(d => d && d != this).Select(d => d.gameObject).ToList())
        {
            if (Vector3.Distance(near.transform.position, transform.position) > m_autoStackRange) continue;
            ItemDrop other = near.GetComponent<ItemDrop>();
            if (other == null || other == this || other.m_nview == null || !other.m_nview.IsValid() || !other.m_nview.IsOwner()) continue;
            ItemData item = other.m_itemData;
            if (item.m_shared.m_name != m_itemData.m_shared.m_name || item.m_quality != m_itemData.m_quality || item.m_worldLevel != m_itemData.m_worldLevel) continue;
            int amount = Mathf.Min(item.m_stack, m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack);
            if (amount <= 0) break;
            m_itemData.m_stack += amount;
            item.m_stack -= amount;
            if (item.m_stack <= 0) ZNetScene.instance.Destroy(other.gameObject); else other.Save();
        }
        Save();
    }

    public void TimedDestruction()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_autoDestroy) return;
        // Only the hour since spawn counts in this stub; the game also spares drops while a player
        // is near.
        if (GetTimeSinceSpawned() > 3600f) ZNetScene.instance.Destroy(gameObject);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        return !autoPickupDelay || GetTimeSinceSpawned() >= 0.5f;
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character == null) return false;
        return character.Pickup(gameObject, true, false);
    }

    public string GetHoverName() => m_itemData.m_shared.m_name;

    public string GetHoverText()
        => Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] $inventory_pickup");

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData item, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_stack, item.m_stack);
        zdo.Set(ZDOVars.s_durability, item.m_durability);
        zdo.Set(ZDOVars.s_quality, item.m_quality);
        zdo.Set("variant", item.m_variant);
        zdo.Set(ZDOVars.s_worldLevel, item.m_worldLevel);
        zdo.Set("pickedUp", item.m_pickedUp);
        zdo.Set("crafterID", item.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, item.m_crafterName);
        zdo.Set("dataCount", item.m_customData.Count);
        int index = 0;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            zdo.Set("data_" + index, pair.Key);
            zdo.Set("data__" + index, pair.Value);
            index++;
        }
    }

    public static void LoadFromZDO(ItemData item, ZDO zdo)
    {
        item.m_stack = zdo.GetInt(ZDOVars.s_stack, item.m_stack);
        item.m_durability = zdo.GetFloat(ZDOVars.s_durability, item.m_durability);
        item.m_quality = zdo.GetInt(ZDOVars.s_quality, item.m_quality);
        item.m_variant = zdo.GetInt("variant", item.m_variant);
        item.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, item.m_worldLevel);
        item.m_pickedUp = zdo.GetBool("pickedUp", item.m_pickedUp);
        item.m_crafterID = zdo.GetLong("crafterID", item.m_crafterID);
        item.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, item.m_crafterName);
        item.m_customData.Clear();
        int count = zdo.GetInt("dataCount", 0);
        for (int i = 0; i < count; i++) item.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
    }

    /// <summary>Spawns an item into the world as a drop of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject prefab = item.m_dropPrefab;
        if (prefab == null && ObjectDB.instance != null) prefab = ObjectDB.instance.GetItemPrefab(item.PrefabName());
        if (prefab == null) return null;
        GameObject go = Instantiate<GameObject>(prefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    /// <summary>A freshly dropped item takes the world's level.</summary>
    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return;
        drop.m_itemData.m_worldLevel = Game.m_worldLevel;
        drop.Save();
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width;
    private readonly int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public bool HaveItem(string name) => CountItems(name) > 0;

    /// <summary>
    /// This stub ignores save and updateWeight and recomputes no weight; the game's Changed updates
    /// the total weight.
    /// </summary>
    public void Changed(bool save = true, bool updateWeight = true) => m_onChanged?.Invoke();

    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        // topFirst is ignored, so the search always starts at the top row, while the game searches
        // from the bottom when it is false.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private IEnumerable<ItemDrop.ItemData> FreeStacks(ItemDrop.ItemData item)
        => m_inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality &&
                                  i.m_worldLevel == item.m_worldLevel && i.m_stack < i.m_shared.m_maxStackSize);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = FreeStacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        room += GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        return room >= stack;
    }

    /// <summary>Fills existing stacks first, then an empty slot; false when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData stack in FreeStacks(item).ToList())
        {
            int moved = Math.Min(remaining, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved; remaining -= moved;
            if (remaining == 0) break;
        }
        if (remaining > 0)
        {
            item.m_stack = remaining;
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take; amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
            if (amount <= 0) break;
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item) || !CanAddItem(item)) return false;
        fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        return AddItem(item);
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToList())
        {
            if (!CanAddItem(item)) continue;
            fromInventory.m_inventory.Remove(item);
            AddItem(item);
        }
        fromInventory.Changed();
    }

    /// <summary>Writes every item (its prefab name, then its data); Load of these bytes then Save gives the same bytes.</summary>
    public void Save(ZPackage pkg)
    {
        // A fixed version 1 is written here; the game writes its current inventory version.
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>Rebuilds the items from their prefabs (ObjectDB) and saved data; unknown prefabs are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        // The version is read and ignored in this stub, while the game's Load chooses which fields
        // to read by it.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            var item = new ItemDrop.ItemData();
            item.Load(pkg);
            if (item.m_dropPrefab == null) { Debug.LogWarning("Failed to find an item prefab"); continue; }
            m_inventory.Add(item);
        }
        Changed();
    }
}

/// <summary>The item prefabs and status effects known to the world, looked up by name or hash.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    [NonSerialized] private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Takes over the item and status lists of another database (the one built at start).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s != null && s.NameHash() == nameHash);

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
        => m_items.Select(i => i.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_itemType == type && d.name.StartsWith(startWith)).ToList();
}
