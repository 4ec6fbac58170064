// Stands in for the game's built and placed objects: Piece, WearNTear (damage and destruction),
// Container (inventory kept as bytes in its ZDO, in-use flag), OfferingBowl (boss altar: offering ->
// InitiateSpawnBoss -> RPC_SpawnBoss -> SpawnBoss -> DelayedSpawnBoss), ItemStand (holds one item),
// LocationProxy, and the stations the plug-in only names (ArmorStand, Fireplace, Smelter,
// CookingStation, Fermenter).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_allowedInDungeons;
    public PieceCategory m_category = PieceCategory.Misc;

    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public void SetCreator(long uid) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid); }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 400f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject[] m_fragmentRoots = new GameObject[0];

    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        // The whole of GetTotalDamage comes off the stored health, so 50 damage on a fresh
        // 400-health piece leaves 350. The game's WearNTear first applies the piece's damage
        // modifiers and tool-tier check, which this stub skips.
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hit, false);
    }

    public float GetHealthPercentage() => m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f;

    /// <summary>The piece breaks: a container drops what it holds, then the object goes.</summary>
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // When the piece breaks here, only a Container's items drop. The game's WearNTear also
        // drops the piece's build resources and plays its destroyed effects, which this stub does
        // not.
        if (!blockDrop) GetComponent<Container>()?.DropAllItems();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_autoDestroyEmpty;
    public GameObject m_open;
    public GameObject m_closed;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public uint m_lastRevision = uint.MaxValue;
    [NonSerialized] public bool m_loading;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register("RequestClose", RPC_RequestClose);
        Load();
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Load();
        bool open = IsInUse();
        if (m_open != null) m_open.SetActive(open);
        if (m_closed != null) m_closed.SetActive(!open);
        if (m_autoDestroyEmpty && m_nview.IsOwner() && !open && m_inventory.NrOfItems() == 0) ZNetScene.instance.Destroy(gameObject);
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    /// <summary>Opens the container for the player, unless someone has it open.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == this) { InventoryGui.instance.Hide(); return true; }
        if (IsInUse()) return false;
        if (m_autoDestroyEmpty)
        {
            // A tombstone gives everything back to whoever opens it.
            character.GetInventory().MoveAll(m_inventory);
            Save();
            return true;
        }
        m_nview.InvokeRPC("RequestOpen", Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L);
        return true;
    }

    public void RPC_RequestOpen(long uid, long playerID)
    {
        if (!m_nview.IsOwner() || IsInUse()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this, 1);
    }

    public void RPC_RequestClose(long uid)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
    }

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Save();
    }

    /// <summary>The inventory goes into the ZDO as bytes; the revision cursor follows the write.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the inventory again when the ZDO changed since the last read or write.</summary>
    public void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
        if (items == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
    }

    public void DropAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            ItemDrop.DropItem(item, 0, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }
}

/// <summary>A boss altar: the offering starts a summon that the altar's owner spawns after a delay.</summary>
public class OfferingBowl : Hoverable
{
    public string m_name = "Altar";
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public bool m_useItemStands;
    public string m_itemStandPrefix = "";
    public float m_itemstandMaxRange = 20f;
    public float m_spawnBossDelay = 5f;
    public float m_spawnOffset = 6f;
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Vector3 m_bossSpawnPoint;
    [NonSerialized] public bool m_bossSpawnQueued;

    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<Vector3, bool>("RPC_SpawnBoss", RPC_SpawnBoss);
        m_nview.Register("RPC_RemoveBossSpawnInventoryItems", RPC_RemoveBossSpawnInventoryItems);
        m_nview.Register("RPC_BossSpawnInitiated", RPC_BossSpawnInitiated);
    }

    public string GetHoverName() => m_name;

    /// <summary>What the altar says when looked at: its name and what it asks for.</summary>
    public string GetHoverText()
    {
        string wants = m_useItemStands ? "the items on its stands" : m_bossItems + " " + (m_bossItem != null ? m_bossItem.m_itemData.m_shared.m_name : "?");
        return Localization.instance.Localize(m_name + "\n[E] Offer " + wants);
    }

    /// <summary>An altar with item stands is started by hand once every stand holds its item.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || IsBossSpawnQueued()) return false;
        if (!m_useItemStands) { Message(user, "$msg_offerwrong"); return false; }
        List<ItemStand> stands = FindItemStands();
        if (stands.Count == 0 || stands.Any(stand => !stand.HaveAttachment())) { Message(user, "$msg_incompleteoffering"); return false; }
        InitiateSpawnBoss(GetSpawnPosition(), false);
        return true;
    }

    /// <summary>Offers an inventory item: the right item in the right amount starts the summon.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useItemStands || m_bossItem == null || item == null) return false;
        if (item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) { Message(user, "$msg_offerwrong"); return true; }
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems) { Message(user, "$msg_incompleteoffering"); return true; }
        if (IsBossSpawnQueued()) return true;
        InitiateSpawnBoss(GetSpawnPosition(), true);
        return true;
    }

    private static void Message(Humanoid user, string text)
    {
        if (user == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }

    public void InitiateSpawnBoss(Vector3 point, bool removeItemsFromInventory)
        => m_nview.InvokeRPC("RPC_SpawnBoss", point, removeItemsFromInventory);

    public void RPC_SpawnBoss(long senderId, Vector3 point, bool removeItemsFromInventory)
    {
        if (!m_nview.IsOwner() || IsBossSpawnQueued()) return;
        if (!CanSpawnBoss(point, out Vector3 spawnPoint)) return;
        SpawnBoss(spawnPoint);
        if (removeItemsFromInventory) m_nview.InvokeRPC(senderId, "RPC_RemoveBossSpawnInventoryItems");
        else RemoveAltarItems();
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_BossSpawnInitiated");
    }

    public void RPC_RemoveBossSpawnInventoryItems(long sender)
    {
        Player player = Player.m_localPlayer;
        if (player != null && m_bossItem != null) player.GetInventory().RemoveItem(m_bossItem.m_itemData.m_shared.m_name, m_bossItems);
    }

    public void RPC_BossSpawnInitiated(long sender)
    {
        m_spawnBossStartEffects.Create(transform.position, Quaternion.identity);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "$msg_offerdone", 0, null, false, true);
    }

    public Vector3 GetSpawnPosition() => transform.position + transform.forward * m_spawnOffset;

    public bool CanSpawnBoss(Vector3 point, out Vector3 spawnPoint)
    {
        // The spawn point is the given point unchanged, and the only condition is a set boss
        // prefab. The game's OfferingBowl instead tries random points near the offering for solid
        // ground within its distance limits, and it returns false when none fits.
        spawnPoint = point;
        return m_bossPrefab != null;
    }

    public void SpawnBoss(Vector3 spawnPoint)
    {
        m_bossSpawnPoint = spawnPoint;
        m_bossSpawnQueued = true;
        Invoke("DelayedSpawnBoss", m_spawnBossDelay);
    }

    public bool IsBossSpawnQueued() => m_bossSpawnQueued;

    public void DelayedSpawnBoss()
    {
        m_bossSpawnQueued = false;
        GameObject boss = UnityEngine.Object.Instantiate<GameObject>(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
        BaseAI ai = boss.GetComponent<BaseAI>();
        if (ai != null) ai.SetAlerted(true);
        m_spawnBossDoneffects.Create(m_bossSpawnPoint, Quaternion.identity);
    }

    public List<ItemStand> FindItemStands()
    {
        var stands = new List<ItemStand>();
        foreach (ItemStand stand in UnityEngine.Object.FindObjectsByType<ItemStand>(FindObjectsSortMode.None))
            if (Vector3.Distance(stand.transform.position, transform.position) <= m_itemstandMaxRange &&
                stand.gameObject.name.StartsWith(m_itemStandPrefix, StringComparison.Ordinal)) stands.Add(stand);
        return stands;
    }

    public void RemoveAltarItems()
    {
        foreach (ItemStand stand in FindItemStands()) stand.DestroyAttachment();
    }
}

/// <summary>Holds one item; the attached item's prefab hash is in the ZDO (s_item).</summary>
public class ItemStand : Hoverable
{
    public string m_name = "Item stand";
    public List<ItemDrop> m_supportedItems = new List<ItemDrop>();

    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_SetVisualItem", RPC_SetVisualItem);
        m_nview.Register("RPC_DropItem", RPC_DropItem);
        m_nview.Register("RPC_DestroyAttachment", RPC_DestroyAttachment);
    }

    public bool HaveAttachment() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_item, 0) != 0;
    public string GetAttachedItem() => HaveAttachment() && ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetInt(ZDOVars.s_item)) is GameObject prefab ? prefab.name : "";

    public bool CanAttach(ItemDrop.ItemData item)
        => m_supportedItems.Count == 0 || m_supportedItems.Any(s => s != null && s.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>Takes the item off, dropping it in front of the stand.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        m_nview.InvokeRPC("RPC_DropItem");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item?.m_dropPrefab == null || !CanAttach(item)) return false;
        m_nview.InvokeRPC("RPC_SetVisualItem", item.m_dropPrefab.name);
        user.GetInventory().RemoveOneItem(item);
        return true;
    }

    public void RPC_SetVisualItem(long sender, string itemName)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_item, itemName.GetStableHashCode());
    }

    public void RPC_DropItem(long sender)
    {
        if (!m_nview.IsOwner() || !HaveAttachment()) return;
        GameObject prefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetInt(ZDOVars.s_item));
        if (prefab != null) ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate<GameObject>(prefab, transform.position + transform.forward, Quaternion.identity));
        m_nview.GetZDO().Set(ZDOVars.s_item, 0);
    }

    public void DestroyAttachment() => m_nview.InvokeRPC("RPC_DestroyAttachment");

    public void RPC_DestroyAttachment(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_item, 0);
    }
}

/// <summary>Marks a location's root (a dungeon or altar site placed by the world).</summary>
public class LocationProxy : MonoBehaviour { }

/// <summary>Named by the plug-in only as a type whose actions it guards.</summary>
public class ArmorStand : MonoBehaviour { }
/// <summary>Named by the plug-in only as a type whose actions it guards.</summary>
public class Fireplace : MonoBehaviour { }
/// <summary>Named by the plug-in only as a type whose actions it guards.</summary>
public class Smelter : MonoBehaviour { }
/// <summary>Named by the plug-in only as a type whose actions it guards.</summary>
public class CookingStation : MonoBehaviour { }
/// <summary>Named by the plug-in only as a type whose actions it guards.</summary>
public class Fermenter : MonoBehaviour { }
