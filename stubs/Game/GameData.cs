// Stands in for the game's content: the prefabs built in code as data (items incl. coins, meat,
// wood, trophies, a crossbow and its bolt; creatures of the Meadows, Black Forest and Swamp with
// their drops; tames that breed (boar and piglet, hen and egg); the boss Eikthyr with its altar and
// offering item, and the later bosses that set the other defeat keys (The Elder and Bonemass shoot); the chest piece "piece_chest",
// a tombstone, item stand, logs, spawners; blank effect and sound placeholders), the natural spawn
// list and the places a new world starts with. Prefabs sit under an inactive root so they never
// wake; ZNetScene, ObjectDB and Jotunn's PrefabManager know them by name.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class GameData
{
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();
    /// <summary>Effect and sound prefabs without a network view; blank placeholders for missing art.</summary>
    public static readonly List<GameObject> EffectPrefabs = new List<GameObject>();
    public static readonly List<SpawnSystem.SpawnData> SpawnList = new List<SpawnSystem.SpawnData>();
    /// <summary>What a new world has at its start: prefab name and position.</summary>
    public static readonly List<(string Prefab, Vector3 Position)> StartLocations = new List<(string, Vector3)>();
    public static ObjectDB ObjectDB;

    private static GameObject s_root;
    private static Sprite s_icon;
    private static bool s_announced;

    public static GameObject Get(string name) => NetPrefabs.FirstOrDefault(p => p.name == name);

    /// <summary>Builds the prefabs once; again after the engine was reset (which destroys them).</summary>
    public static void Build()
    {
        if (s_root != null) return;
        NetPrefabs.Clear(); EffectPrefabs.Clear(); SpawnList.Clear(); StartLocations.Clear();
        s_announced = false;
        s_root = new GameObject("_GamePrefabs");
        s_root.SetActive(false);
        // Every item and the chest share this one blank 1×1 sprite as their icon, where the game
        // gives each its own art.
        s_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
        var items = new List<GameObject>();
        GameObject Item(string name, string display, ItemType type, int stack, Action<ItemDrop.ItemData.SharedData> setup = null)
        {
            GameObject go = Prefab(name);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = stack, m_icons = new[] { s_icon }
            };
            setup?.Invoke(drop.m_itemData.m_shared);
            drop.m_itemData.m_dropPrefab = go;
            Word("$item_" + name.ToLowerInvariant(), display);
            items.Add(go);
            return go;
        }

        Item("Coins", "Coins", ItemType.Misc, 999, s => s.m_weight = 0f);
        foreach (var (name, display) in new[] { ("RawMeat", "Boar meat"), ("DeerMeat", "Deer meat"), ("NeckTail", "Neck tail"), ("LeatherScraps", "Leather scraps"),
                     ("DeerHide", "Deer hide"), ("Wood", "Wood"), ("FineWood", "Fine wood"), ("RoundLog", "Core wood"), ("Flint", "Flint"), ("Resin", "Resin"),
                     ("Root", "Root"), ("Stone", "Stone"), ("HardAntler", "Hard antler") })
            Item(name, display, ItemType.Material, 50);
        foreach (var (name, display) in new[] { ("TrophyBoar", "Boar trophy"), ("TrophyDeer", "Deer trophy"), ("TrophyNeck", "Neck trophy"),
                     ("TrophyGreydwarf", "Greydwarf trophy"), ("TrophyDraugr", "Draugr trophy"), ("TrophyEikthyr", "Eikthyr trophy"), ("TrophyTheElder", "The Elder trophy") })
            Item(name, display, ItemType.Trophy, 20);
        GameObject bolt = Prefab("bolt_projectile", false);
        bolt.AddComponent<Projectile>();
        GameObject bossShot = Prefab("boss_projectile", false);
        bossShot.AddComponent<Projectile>();
        Item("AxeFlint", "Flint axe", ItemType.OneHandedWeapon, 1, s =>
        {
            s.m_skillType = Skills.SkillType.Axes;
            s.m_damages.m_slash = 12f; s.m_damages.m_chop = 20f;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackRange = 2.5f };
        });
        Item("CrossbowArbalest", "Arbalest", ItemType.Bow, 1, s =>
        {
            s.m_skillType = Skills.SkillType.Crossbows;
            s.m_damages.m_pierce = 60f;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_requiresReload = true, m_attackProjectile = bolt, m_projectileVel = 60f };
        });
        Item("StaffSkeleton", "Staff of the dead", ItemType.TwoHandedWeapon, 1, s =>
        {
            s.m_skillType = Skills.SkillType.BloodMagic;
            s.m_damages.m_spirit = 15f;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Area, m_attackRange = 4f };
        });
        Item("MaceSilver", "Frostner", ItemType.OneHandedWeapon, 1, s =>
        {
            s.m_skillType = Skills.SkillType.Clubs;
            s.m_damages.m_blunt = 4f; s.m_damages.m_frost = 20f;
            s.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackRange = 2.5f };
        });
        Item("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 1, s => s.m_armor = 6f);
        Item("ShieldWood", "Wood shield", ItemType.Shield, 1, s => { s.m_armor = 2f; s.m_blockPower = 10f; });
        GameObject egg = Item("ChickenEgg", "Egg", ItemType.Material, 20);

        // Creatures.
        GameObject boarRagdoll = Ragdoll("boar_ragdoll");
        GameObject bossRagdoll = Ragdoll("Eikthyr_ragdoll");
        Humanoid boar = Creature("Boar", "Boar", Character.Faction.AnimalsVeg, 10f, 6f, ("RawMeat", 1, 2, 1f), ("LeatherScraps", 1, 1, 0.5f), ("TrophyBoar", 1, 1, 0.15f));
        boar.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = boarRagdoll } };
        Tame(boar);
        Humanoid piglet = Creature("Boar_piggy", "Piggy", Character.Faction.AnimalsVeg, 5f, 0f);
        Tame(piglet);
        piglet.gameObject.AddComponent<Growup>().m_grownPrefab = boar.gameObject;
        boar.gameObject.AddComponent<Procreation>().m_offspring = piglet.gameObject;
        Creature("Deer", "Deer", Character.Faction.AnimalsVeg, 10f, 0f, ("DeerMeat", 1, 2, 1f), ("DeerHide", 1, 2, 1f), ("TrophyDeer", 1, 1, 0.5f));
        Creature("Neck", "Neck", Character.Faction.ForestMonsters, 5f, 4f, ("NeckTail", 1, 1, 0.75f), ("TrophyNeck", 1, 1, 0.1f));
        Humanoid hen = Creature("Hen", "Hen", Character.Faction.AnimalsVeg, 5f, 0f, ("RawMeat", 1, 1, 1f));
        Tame(hen);
        hen.gameObject.AddComponent<Procreation>().m_offspring = egg;
        EggGrow grow = egg.AddComponent<EggGrow>();
        grow.m_grownPrefab = hen.gameObject;
        Creature("Greydwarf", "Greydwarf", Character.Faction.ForestMonsters, 40f, 10f, ("Wood", 1, 2, 1f), ("Resin", 1, 1, 0.5f), ("TrophyGreydwarf", 1, 1, 0.05f));
        Creature("Draugr", "Draugr", Character.Faction.Undead, 100f, 25f, ("Coins", 3, 8, 0.5f), ("TrophyDraugr", 1, 1, 0.1f));
        Creature("Troll", "Troll", Character.Faction.ForestMonsters, 600f, 50f, ("Wood", 2, 4, 1f));
        Humanoid eikthyr = Creature("Eikthyr", "Eikthyr", Character.Faction.Boss, 500f, 20f, ("TrophyEikthyr", 1, 1, 1f), ("HardAntler", 3, 3, 1f));
        eikthyr.m_boss = true;
        eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";
        eikthyr.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = bossRagdoll } };
        foreach (CharacterDrop.Drop drop in eikthyr.GetComponent<CharacterDrop>().m_drops) drop.m_levelMultiplier = false;
        // The later bosses, each setting the key the world tier counts (no altars: spawn them).
        foreach (var (name, display, key, health) in new[] { ("gd_king", "The Elder", "defeated_gdking", 2500f), ("Bonemass", "Bonemass", "defeated_bonemass", 5000f),
                     ("Dragon", "Moder", "defeated_dragon", 7500f), ("GoblinKing", "Yagluth", "defeated_goblinking", 10000f), ("SeekerQueen", "The Queen", "defeated_queen", 12500f),
                     ("Fader", "Fader", "defeated_fader", 20000f), ("FrozenKing_p3", "The Frozen King", "defeated_frozenking_p3", 25000f) })
        {
            Humanoid boss = Creature(name, display, Character.Faction.Boss, health, 60f, ("Coins", 50, 100, 1f));
            boss.m_boss = true;
            boss.m_defeatSetGlobalKey = key;
            boss.GetComponent<CharacterDrop>().m_drops[0].m_levelMultiplier = false;
            // The Elder and Bonemass strike from afar: their blow is a shot.
            if (name == "gd_king" || name == "Bonemass")
                boss.m_unarmedWeapon.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = bossShot, m_projectileVel = 40f };
        }
        Get("gd_king").GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Get("TrophyTheElder"), m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_levelMultiplier = false });

        GameObject player = Prefab("Player", false);
        player.AddComponent<BoxCollider>();
        Player body = player.AddComponent<Player>();
        body.m_name = "Human";
        body.m_faction = Character.Faction.Players;
        body.m_health = 100f;
        body.m_unarmedWeapon = Weapon(5f);

        // Pieces and world objects.
        GameObject chest = Prefab("piece_chest");
        Container box = chest.AddComponent<Container>();
        box.m_name = "$piece_chest"; box.m_width = 6; box.m_height = 4;
        box.m_open = Child(chest, "open"); box.m_closed = Child(chest, "closed");
        chest.AddComponent<WearNTear>();
        Piece piece = chest.AddComponent<Piece>();
        piece.m_name = "$piece_chest"; piece.m_description = "A place to store things."; piece.m_icon = s_icon; piece.m_category = Piece.PieceCategory.Furniture;
        GameObject iron = Child(chest, "ironchest");
        iron.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Piece")) { name = "ironchest" } };
        chest.AddComponent<BoxCollider>();
        Word("$piece_chest", "Chest");

        GameObject tomb = Prefab("Player_tombstone");
        Container grave = tomb.AddComponent<Container>();
        grave.m_name = "Tombstone"; grave.m_width = 8; grave.m_height = 4; grave.m_autoDestroyEmpty = true;

        GameObject altar = Prefab("offeraltar_deer");
        OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
        bowl.m_name = "Mystical altar";
        bowl.m_bossPrefab = eikthyr.gameObject;
        bowl.m_bossItem = Get("TrophyDeer").GetComponent<ItemDrop>();
        bowl.m_bossItems = 2;
        altar.AddComponent<LocationProxy>();

        GameObject stand = Prefab("itemstand");
        stand.AddComponent<ItemStand>();

        GameObject log = Prefab("beech_log");
        TreeLog treeLog = log.AddComponent<TreeLog>();
        treeLog.m_dropWhenDestroyed = Table(("Wood", 3, 4), ("FineWood", 0, 1));
        GameObject stump = Prefab("Beech_Stub");
        Destructible destructible = stump.AddComponent<Destructible>();
        destructible.m_destructibleType = DestructibleType.Tree;
        destructible.m_health = 20f;
        stump.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Table(("Wood", 1, 2));

        GameObject spawner = Prefab("Spawner_Boar");
        CreatureSpawner fixedSpawn = spawner.AddComponent<CreatureSpawner>();
        fixedSpawn.m_creaturePrefab = boar.gameObject; fixedSpawn.m_maxLevel = 3;
        GameObject nest = Prefab("Spawner_GreydwarfNest");
        nest.AddComponent<Destructible>().m_health = 100f;
        SpawnArea area = nest.AddComponent<SpawnArea>();
        area.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = Get("Greydwarf"), m_maxLevel = 3 });

        foreach (string effect in new[] { "fx_dynamite_explosion", "sfx_WishbonePing_near", "sfx_bombdynamite_explosion", "sfx_fallenvalkyrie_screech",
                     "sfx_fenring_howl", "sfx_spawn", "vfx_Burning", "vfx_Frost", "vfx_Potion_stamina_medium", "vfx_Smoked", "vfx_WishbonePing",
                     "vfx_blob_death", "vfx_blob_frost_death", "vfx_blobtar_death", "vfx_ghost_spawn", "vfx_odin_despawn", "vfx_spawn_small" })
            EffectPrefabs.Add(Child(s_root, effect));

        var freezing = ScriptableObject.CreateInstance<SE_Stats>();
        freezing.name = "Freezing"; freezing.m_name = "Freezing"; freezing.m_icon = s_icon;
        var tared = ScriptableObject.CreateInstance<SE_Stats>();
        tared.name = "Tared"; tared.m_name = "Tared"; tared.m_icon = s_icon; tared.m_ttl = 5f; tared.m_speedModifier = -0.5f;

        GameObject dbHolder = new GameObject("_ObjectDB");
        dbHolder.transform.SetParent(s_root.transform, false);
        ObjectDB = dbHolder.AddComponent<ObjectDB>();
        ObjectDB.m_items.AddRange(items);
        ObjectDB.m_StatusEffects.Add(tared);
        ObjectDB.m_StatusEffects.Add(freezing);

        Spawn("Boar", Heightmap.Biome.Meadows, 2, 1, 2);
        Spawn("Deer", Heightmap.Biome.Meadows, 2, 1, 1);
        Spawn("Neck", Heightmap.Biome.Meadows, 2, 1, 2);
        Spawn("Greydwarf", Heightmap.Biome.BlackForest, 3, 1, 3);
        Spawn("Draugr", Heightmap.Biome.Swamp, 2, 1, 1);

        // The game spreads locations over a generated world through ZoneSystem; here a new world
        // gets only these five objects, at fixed positions, when PlaceStartLocations runs.
        StartLocations.Add(("offeraltar_deer", new Vector3(30f, 0f, 0f)));
        StartLocations.Add(("Spawner_Boar", new Vector3(-30f, 0f, 10f)));
        StartLocations.Add(("beech_log", new Vector3(0f, 0f, 12f)));
        StartLocations.Add(("Beech_Stub", new Vector3(4f, 0f, 12f)));
        StartLocations.Add(("Spawner_GreydwarfNest", new Vector3(1500f, 0f, 0f)));

        foreach (var (key, text) in new[] { ("$item_stack", "Stack"), ("$item_weight", "Weight"), ("$item_quality", "Quality"), ("$item_armor", "Armor"),
                     ("$item_blockpower", "Block power"), ("$item_damage", "Damage"), ("$item_newgameplusitem", "World level"), ("$inventory_pickup", "Pick up"), ("$msg_added", "Added"), ("$msg_youdied", "You died"), ("$msg_offerwrong", "This offering is not accepted"),
                     ("$msg_incompleteoffering", "The offering is not complete"), ("$msg_offerdone", "The altar stirs; something is coming") })
            Word(key, text);
    }

    /// <summary>Registers the prefabs with Jotunn (raising its ready event once per build) and adds what mods registered there to the scene.</summary>
    public static void AnnounceReady()
    {
        foreach (GameObject prefab in NetPrefabs) Jotunn.Managers.PrefabManager.Instance.AddPrefab(prefab);
        if (!s_announced) { s_announced = true; Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable(); }
        foreach (GameObject prefab in Jotunn.Managers.PrefabManager.Instance.Prefabs.Values)
            if (prefab != null && prefab.GetComponent<ZNetView>() != null && ZNetScene.instance.GetPrefab(prefab.name) == null) ZNetScene.instance.AddPrefab(prefab);
    }

    /// <summary>Places the start locations in a world that has no objects yet.</summary>
    public static void PlaceStartLocations()
    {
        foreach (var (name, position) in StartLocations)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null) UnityEngine.Object.Instantiate<GameObject>(prefab, position, Quaternion.identity);
        }
    }

    private static void Word(string key, string text) => Localization.instance.AddWord(key, text);

    private static GameObject Prefab(string name, bool persistent = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        NetPrefabs.Add(go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Ragdoll(string name)
    {
        GameObject go = Prefab(name);
        // In the game a ragdoll carries rigidbodies for its body parts; this one is an empty
        // object with only the Ragdoll component.
        go.AddComponent<Ragdoll>();
        return go;
    }

    private static ItemDrop.ItemData Weapon(float damage)
    {
        var weapon = new ItemDrop.ItemData();
        weapon.m_shared.m_name = "Unarmed";
        weapon.m_shared.m_itemType = ItemType.OneHandedWeapon;
        weapon.m_shared.m_damages.m_blunt = damage;
        weapon.m_shared.m_attack = new Attack { m_attackType = damage > 0f ? Attack.AttackType.Horizontal : Attack.AttackType.None };
        return weapon;
    }

    private static Humanoid Creature(string name, string display, Character.Faction faction, float health, float damage, params (string Item, int Min, int Max, float Chance)[] drops)
    {
        GameObject go = Prefab(name);
        // A plain box collider on an empty object stands in for the game's creature bodies, which
        // carry a capsule collider, a rigidbody and a model; nothing here has a mesh or
        // animations.
        go.AddComponent<BoxCollider>();
        Humanoid body = go.AddComponent<Humanoid>();
        body.m_name = "$enemy_" + name.ToLowerInvariant();
        body.m_faction = faction;
        body.m_health = health;
        body.m_unarmedWeapon = Weapon(damage);
        // Every creature gets MonsterAI here, the deer included; in the game the deer runs on
        // AnimalAI instead.
        go.AddComponent<MonsterAI>();
        CharacterDrop drop = go.AddComponent<CharacterDrop>();
        foreach (var (item, min, max, chance) in drops)
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(item), m_amountMin = min, m_amountMax = max, m_chance = chance });
        GameObject visual = Child(go, "Visual");
        visual.AddComponent<Animator>();
        visual.AddComponent<CharacterAnimEvent>();
        LevelEffects level = visual.AddComponent<LevelEffects>();
        level.m_character = body;
        level.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.1f, m_hue = -0.05f, m_saturation = 0.1f, m_value = 0.05f });
        level.m_levelSetups.Add(new LevelEffects.LevelSetup { m_scale = 1.2f, m_hue = -0.1f, m_saturation = 0.2f, m_value = 0.1f });
        Word(body.m_name, display);
        return body;
    }

    private static void Tame(Humanoid body)
    {
        Tameable tame = body.gameObject.AddComponent<Tameable>();
        tame.m_unsummonDistance = 0f;
    }

    private static DropTable Table(params (string Item, int Min, int Max)[] rows)
    {
        var table = new DropTable { m_dropMin = rows.Length, m_dropMax = rows.Length, m_oneOfEach = true };
        foreach (var (item, min, max) in rows) table.m_drops.Add(new DropTable.DropData { m_item = Get(item), m_stackMin = min, m_stackMax = max, m_weight = 1f });
        return table;
    }

    /// <summary>
    /// Every entry gets the same 90-second interval and 50 percent chance, with no level,
    /// time-of-day, altitude or other conditions, where the game's spawn list sets these per
    /// creature.
    /// </summary>
    private static void Spawn(string prefab, Heightmap.Biome biome, int max, int groupMin, int groupMax)
        => SpawnList.Add(new SpawnSystem.SpawnData
        {
            m_name = prefab, m_prefab = Get(prefab), m_biome = biome, m_maxSpawned = max, m_groupSizeMin = groupMin, m_groupSizeMax = groupMax,
            m_spawnInterval = 90f, m_spawnChance = 50f
        });
}
