// Stands in for the game's Humanoid (a character with an inventory, equipment, attacks, shield block
// and pickup) and Player (the local player: profile data with m_customData and the inventory in
// Player.Save/Load, auto pickup, armor, crouch/stealth, dodge, loaded crossbow, building a piece, freezing,
// death with a tombstone and respawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps equipment in five slots, hits at once on an attack, blocks with a flat block power and
/// moves the inventory into a tombstone on death. The Player adds a dodge timer, instant crossbow
/// loading and a save of only health, custom data and inventory.
/// </summary>
public class Humanoid : Character
{
    public ItemDrop.ItemData m_unarmedWeapon;
    public GameObject[] m_defaultItems = new GameObject[0];
    public bool m_aiCannotTargetOthers;
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;

    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_chestItem;
    [NonSerialized] public ItemDrop.ItemData m_legItem;
    [NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [NonSerialized] public Attack m_currentAttack;
    [NonSerialized] public float m_lastAttackTime = -1000f;
    [NonSerialized] public bool m_blocking;

    public override void Awake()
    {
        m_inventory = new Inventory("Inventory", null, m_inventoryWidth, m_inventoryHeight);
        base.Awake();
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Gives and equips the default items of an AI creature (its weapon).</summary>
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            if (prefab == null) continue;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            EquipItem(item, false);
        }
    }

    /// <summary>
    /// Bows go to the right hand in this stub; the game holds a bow in the left hand and also
    /// returns a left-hand weapon here.
    /// </summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_unarmedWeapon;

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem);

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Tool:
                if (m_rightItem != null) UnequipItem(m_rightItem, triggerEquipEffects);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_leftItem != null) UnequipItem(m_leftItem, triggerEquipEffects);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest:
                if (m_chestItem != null) UnequipItem(m_chestItem, triggerEquipEffects);
                m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs:
                if (m_legItem != null) UnequipItem(m_legItem, triggerEquipEffects);
                m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet:
                if (m_helmetItem != null) UnequipItem(m_helmetItem, triggerEquipEffects);
                m_helmetItem = item; break;
            // Shoulder, utility, torch and the other types are refused in this stub, though the
            // game equips them.
            default: return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        item.m_equipped = false;
        // A weapon put away loses its load.
        if (this is Player player && player.m_weaponLoaded == item) player.SetWeaponLoaded(null);
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem }) UnequipItem(item, false);
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_leftItem })
            if (item != null) armor += item.m_shared.m_armor;
        return armor;
    }

    /// <summary>A creature swings again once its swing's animation is over; one without animations a second after.</summary>
    public virtual bool CanAttack() => !IsDead() && (GetComponentInChildren<CharacterAnimEvent>() is CharacterAnimEvent anim ? !anim.Swinging() : Time.time - m_lastAttackTime > 1f);

    /// <summary>Starts the current weapon's attack; it hits at once, then its swing's animation plays out.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack == null || !CanAttack()) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        GetComponentInChildren<CharacterAnimEvent>()?.StartSwing();
        // The hit lands here at once; in the game it comes from the swing animation's event.
        attack.OnAttackTrigger(target);
        return true;
    }

    public override void OnRagdollCreated(Ragdoll ragdoll) { }

    public bool IsBlocking() => m_blocking && m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

    /// <summary>A raised shield takes the blow: its block power comes off the hit's damage.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking() || !hit.m_blockable) return false;
        float total = hit.GetTotalDamage();
        // This stub spends no stamina and has no parry or stagger, unlike the game's block.
        if (total > 0f) hit.ApplyModifier(Mathf.Max(0f, total - m_leftItem.m_shared.m_blockPower) / total);
        return true;
    }

    /// <summary>Takes an item lying in the world into the inventory and removes it from the world.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        if (IsDead() || go == null) return false;
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay)) return false;
        drop.Load();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        int before = item.m_stack;
        item.m_pickedUp = true;
        if (!m_inventory.AddItem(item)) return false;
        if (this is Player player && player == Player.m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, before, null, false, true);
        if (autoequip && item.IsWeapon() && m_rightItem == null) EquipItem(item);
        ZNetScene.instance.Destroy(go);
        return true;
    }

    /// <summary>Drops an amount of an inventory item in front of the humanoid.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || item.m_dropPrefab == null) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        ItemDrop.ItemData dropped = item.Clone();
        dropped.m_stack = Mathf.Min(amount, item.m_stack);
        inventory.RemoveItem(item, dropped.m_stack);
        ItemDrop.DropItem(dropped, 0, transform.position + transform.forward + Vector3.up, transform.rotation);
        return true;
    }

    /// <summary>Uses an item: equips gear, or offers it to what the humanoid stands at.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        inventory ??= m_inventory;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); return; }
        // The game uses what the player is hovering over; this stub takes the nearest registered
        // Hoverable within 3 metres.
        Hoverable near = Hoverable.Nearest(transform.position, 3f);
        if (near is OfferingBowl bowl) bowl.UseItem(this, item);
        else if (near is ItemStand stand) stand.UseItem(this, item);
    }
}

/// <summary>Something a player can stand at and offer items to (altars, item stands).</summary>
public abstract class Hoverable : MonoBehaviour
{
    /// <summary>
    /// In the game Hoverable is an interface giving hover text and name; this stub makes it a
    /// component with a static registry.
    /// </summary>
    private static readonly List<Hoverable> s_all = new List<Hoverable>();
    public virtual void OnEnable() => s_all.Add(this);
    public virtual void OnDisable() => s_all.Remove(this);

    public static Hoverable Nearest(Vector3 point, float range)
        => s_all.Where(h => h && Vector3.Distance(h.transform.position, point) <= range)
            .OrderBy(h => Vector3.Distance(h.transform.position, point)).FirstOrDefault();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_autoPickupRange = 2f;
    public float m_baseStealth = 1f;

    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    [NonSerialized] public ItemDrop.ItemData m_weaponLoaded;
    [NonSerialized] public bool m_dodgeInvincible;
    [NonSerialized] public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    [NonSerialized] public float m_respawnAt = -1f;
    public float m_dodgeInvincibleTime = 0.5f;
    [NonSerialized] public float m_dodgeTimer;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override void Update()
    {
        base.Update();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        if (this == m_localPlayer && Input.GetKeyDown(KeyCode.LeftAlt)) Dodge(transform.forward);
        if (m_dodgeTimer > 0f && (m_dodgeTimer -= dt) <= 0f) m_dodgeInvincible = false;
        m_currentBiome = Heightmap.FindBiome(transform.position);
        UpdateEnvStatusEffects(dt);
        if (!IsDead()) AutoPickup(dt);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetLocalPlayer() => m_localPlayer;

    public static int GetPlayersInRangeXZ(Vector3 point, float range)
    {
        int count = 0;
        foreach (Player player in s_players)
        {
            Vector3 d = player.transform.position - point; d.y = 0f;
            if (d.magnitude < range) count++;
        }
        return count;
    }

    public static List<Player> GetPlayersInRange(Vector3 point, float range)
        => s_players.Where(p => Vector3.Distance(p.transform.position, point) < range).ToList();

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : "...";
    public override string GetHoverName() => GetPlayerName();

    public void SetPlayerID(long playerID, string name)
    {
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        ZNet.instance?.SetReferencePosition(transform.position);
    }

    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public override float GetBodyArmor() => base.GetBodyArmor();
    public bool IsDodgeInvincible() => m_dodgeInvincible;
    public override bool IsCrouching() => m_crouch;
    public void SetCrouch(bool crouch) => m_crouch = crouch;
    public float GetStealthFactor() => m_baseStealth * (IsCrouching() ? 0.5f : 1f);

    public void SetWeaponLoaded(ItemDrop.ItemData weapon) => m_weaponLoaded = weapon;
    public bool IsWeaponLoaded() => m_weaponLoaded != null && m_weaponLoaded == GetCurrentWeapon();

    /// <summary>A loaded crossbow fires and unloads; an unloaded one is loaded first.</summary>
    public override bool CanAttack()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon?.m_shared.m_attack != null && weapon.m_shared.m_attack.m_requiresReload && !IsWeaponLoaded())
        {
            // Loading is instant and free in this stub, while the game's reload takes time.
            SetWeaponLoaded(weapon);
            return false;
        }
        return base.CanAttack();
    }

    public void AddFireDamage(float damage, int variant = 0)
    {
        if (damage <= 0f || IsDead()) return;
        SetHealth(GetHealth() - damage);
        CheckDeath();
    }

    /// <summary>A freezing environment gives the player the Freezing effect, which goes when it is no longer freezing.</summary>
    public void UpdateEnvStatusEffects(float dt)
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        int freezing = "Freezing".GetStableHashCode();
        // Only the environment's freezing flag counts in this stub; the game also weighs warmth
        // from fire and resistances.
        if (env != null && env.m_isFreezing) m_seman.AddStatusEffect(freezing);
        else m_seman.RemoveStatusEffect(freezing);
    }

    public void AutoPickup(float dt)
    {
        foreach (ItemDrop drop in ItemDrop.s_instances.ToList())
        {
            if (!drop || !drop.m_autoPickup || drop.m_nview == null || !drop.m_nview.IsValid()) continue;
            if (Vector3.Distance(drop.transform.position, transform.position) > m_autoPickupRange) continue;
            Pickup(drop.gameObject, true, true);
        }
    }

    /// <summary>The items go into a tombstone where the player fell; the player is spawned anew by Game.</summary>
    public override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        UnequipAllItems();
        if (m_inventory.NrOfItems() > 0 && ZNetScene.instance != null)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone");
            if (prefab != null)
            {
                GameObject stone = Instantiate<GameObject>(prefab, transform.position, transform.rotation);
                Container container = stone.GetComponent<Container>();
                container.GetInventory().MoveAll(m_inventory);
                container.Save();
            }
        }
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "$msg_youdied", 0, null, false, true);
        if (this == m_localPlayer && Game.instance != null) Game.instance.OnLocalPlayerDied(this);
    }

    /// <summary>
    /// Empty in this stub; the game's OnSpawned brings the valkyrie when spawnValkyrie is true.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie) { }

    /// <summary>Rolls away: for the dodge's time the player is untouchable by what can be dodged (the dodge key here is Left Alt).</summary>
    public bool Dodge(Vector3 dodgeDir)
    {
        if (IsDead()) return false;
        // This stub ignores dodgeDir, moves nothing and spends no stamina, unlike the game's roll.
        m_dodgeInvincible = true;
        m_dodgeTimer = m_dodgeInvincibleTime;
        return true;
    }

    /// <summary>Builds an enabled piece two metres in front of the player.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !piece.m_enabled || IsDead()) return false;
        // No build resources are taken and no placement checks run, unlike the game's building.
        GameObject go = Instantiate<GameObject>(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        go.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        return true;
    }

    public void Save(ZPackage pkg)
    {
        // The game's Player.Save writes its own version number and far more data than this version
        // 1 with health, custom data and inventory.
        pkg.Write(1);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        pkg.ReadSingle();
        float health = pkg.ReadSingle();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        if (health > 0f) SetHealth(health);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList()) if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
    }
}
