// Stands in for the game's console: Terminal (the static command registry that ConsoleCommand's
// constructor fills, InitTerminal with the game's own dev commands, a line runner and AddString
// output kept in m_chatBuffer), ConsoleCommand, ConsoleEventArgs and Console (the F5 console).
// The dev commands let a player's actions be made from typed lines: spawn, hit, attack, kill,
// pick up, give, equip, tooltip, block, use/offer, interact, look, build, store/take, tame, go to,
// keys, time, environment, natural spawns, test flags and save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a static registry of console commands, keyed by lower-case name, which each ConsoleCommand
/// constructor fills as it is built. InitTerminal registers the built-in commands once per process,
/// guarded by a static flag; Awake calls it, so the commands exist once any Terminal or Console has
/// woken. TryRunCommand splits a line on spaces, looks up the first word without regard to case,
/// and invokes that command's delegate; the results and any errors are appended to m_chatBuffer.
/// The commands use the local player, found by Me, and pick the nearest matching creature, item,
/// container or object by straight-line distance within a fixed range.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
        public bool TryParameterInt(int parameterIndex, out int value) { value = 0; return Args.Length > parameterIndex && int.TryParse(Args[parameterIndex], NumberStyles.Integer, CultureInfo.InvariantCulture, out value); }
        public bool TryParameterFloat(int parameterIndex, out float value) { value = 0f; return Args.Length > parameterIndex && float.TryParse(Args[parameterIndex], NumberStyles.Float, CultureInfo.InvariantCulture, out value); }
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public ConsoleEvent action;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;

        /// <summary>A new command registers itself under its (lower-case) name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action?.Invoke(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_showTests;
    public static Dictionary<string, string> m_testList = new Dictionary<string, string>();
    private static bool m_terminalInitialized;

    [NonSerialized] public List<string> m_chatBuffer = new List<string>();

    public virtual void Awake() => InitTerminal();

    public virtual void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs one typed line: the first word names the command.</summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text ?? "", this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command: " + args[0]);
            return;
        }
        // IsCheat, OnlyServer and skipAllowedCheck are never read before a command runs, so cheat
        // commands run whether or not cheats are enabled, unlike the game, which refuses them
        // unless dev commands are turned on.
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Command failed: " + e.Message); Debug.LogException(e); }
    }

    private static Player Me(ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (player == null) args.Context?.AddString("No local player.");
        return player;
    }

    private static Character NearestCreature(Player player, string prefab, float range)
        => Character.GetAllCharacters().Where(c => c && c != player && !c.IsDead() && !c.IsPlayer() &&
                                                   (prefab == null || Utils.GetPrefabName(c.gameObject).Equals(prefab, StringComparison.OrdinalIgnoreCase)) &&
                                                   Vector3.Distance(c.transform.position, player.transform.position) <= range)
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();

    private static ItemDrop.ItemData FindItem(Player player, string name)
        => player.GetInventory().GetAllItems().FirstOrDefault(i => i.PrefabName().Equals(name, StringComparison.OrdinalIgnoreCase) ||
                                                                   i.m_shared.m_name.Equals(name, StringComparison.OrdinalIgnoreCase));

    private static void Hit(Player player, Character target, float damage)
    {
        var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = (target.transform.position - player.transform.position).normalized, m_hitType = HitData.HitType.PlayerHit };
        hit.m_damage.m_damage = damage;
        hit.SetAttacker(player);
        target.Damage(hit);
    }

    private static string Describe(Character c, Vector3 from)
        => string.Format(CultureInfo.InvariantCulture, "{0} lvl {1} hp {2:0.#}/{3:0.#} at {4:0.#}m {5}", Utils.GetPrefabName(c.gameObject), c.GetLevel(),
            c.GetHealth(), c.GetMaxHealth(), Vector3.Distance(c.transform.position, from), c.IsTamed() ? "(tamed)" : "");

    /// <summary>Moves an amount of an item between the player and the container within 3 m.</summary>
    private static void Transfer(ConsoleEventArgs args, bool store)
    {
        Player player = Me(args);
        if (player == null || args.Length < 2) return;
        Container container = FindObjectsByType<Container>(FindObjectsSortMode.None)
            .Where(c => Vector3.Distance(c.transform.position, player.transform.position) <= 3f)
            .OrderBy(c => Vector3.Distance(c.transform.position, player.transform.position)).FirstOrDefault();
        if (container == null) { args.Context?.AddString("No container near."); return; }
        Inventory from = store ? player.GetInventory() : container.GetInventory(), to = store ? container.GetInventory() : player.GetInventory();
        ItemDrop.ItemData item = from.GetAllItems().FirstOrDefault(i => i.PrefabName().Equals(args[1], StringComparison.OrdinalIgnoreCase));
        if (item == null) { args.Context?.AddString("No " + args[1] + " there."); return; }
        int amount = Mathf.Min(args.TryParameterInt(2, out int a) ? a : item.m_stack, item.m_stack);
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        if (!to.CanAddItem(moved) || !from.RemoveItem(item, amount) || !to.AddItem(moved)) { args.Context?.AddString("Can't move that."); return; }
        args.Context?.AddString((store ? "Stored " : "Took ") + item.PrefabName() + " x" + amount);
    }

    /// <summary>Registers the game's own commands once per process.</summary>
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand c in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command)) args.Context?.AddString(c.Command + " - " + c.Description);
        });
        new ConsoleCommand("spawn", "[prefab] [amount] [level] - spawns in front of you", args =>
        {
            Player player = Me(args);
            if (player == null || args.Length < 2) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(args[1]);
            if (prefab == null) { args.Context?.AddString("Missing object " + args[1]); return; }
            int amount = args.TryParameterInt(2, out int a) ? a : 1, level = args.TryParameterInt(3, out int l) ? l : 1;
            for (int i = 0; i < amount; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                GameObject go = Instantiate<GameObject>(prefab, player.transform.position + player.transform.forward * 3f + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                if (level > 1 && go.GetComponent<Character>() is Character c) c.SetLevel(level);
                if (go.GetComponent<ItemDrop>() != null) ItemDrop.OnCreateNew(go);
            }
            args.Context?.AddString("Spawning object " + prefab.name);
        }, isCheat: true);
        new ConsoleCommand("hit", "[damage] [prefab] - hits the nearest creature", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            Character target = NearestCreature(player, args.Length > 2 ? args[2] : null, 50f);
            if (target == null) { args.Context?.AddString("Nothing to hit."); return; }
            Hit(player, target, args.TryParameterFloat(1, out float d) ? d : 10f);
            args.Context?.AddString(target.IsDead() ? Utils.GetPrefabName(target.gameObject) + " died" : Describe(target, player.transform.position));
        }, isCheat: true);
        new ConsoleCommand("killall", "[range] - kills the creatures near you", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            float range = args.TryParameterFloat(1, out float r) ? r : 50f;
            int killed = 0;
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c && !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) <= range) { Hit(player, c, 1e10f); killed++; }
            args.Context?.AddString("Killing all the monsters: " + killed);
        }, isCheat: true);
        new ConsoleCommand("attack", "[prefab] - steps up to the nearest creature or object (a log, a stump) and attacks it with your weapon", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            MonoBehaviour target = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(m => m is IDestructible && m.gameObject != player.gameObject && !(m is Character c && (c.IsDead() || c.IsPlayer())) &&
                            (args.Length < 2 || Utils.GetPrefabName(m.gameObject).Equals(args[1], StringComparison.OrdinalIgnoreCase)) &&
                            Vector3.Distance(m.transform.position, player.transform.position) <= 50f)
                .OrderBy(m => Vector3.Distance(m.transform.position, player.transform.position)).FirstOrDefault();
            if (target == null) { args.Context?.AddString("Nothing to attack."); return; }
            Vector3 away = player.transform.position - target.transform.position;
            player.transform.position = target.transform.position + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back) * 1.5f;
            bool started = player.StartAttack(target as Character, false);
            args.Context?.AddString(started ? "Attacked " + Utils.GetPrefabName(target.gameObject) : player.IsWeaponLoaded() ? "Weapon loaded." : "Can't attack yet.");
        });
        new ConsoleCommand("pickup", "[range] - picks up the items near you", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            float range = args.TryParameterFloat(1, out float r) ? r : 10f;
            foreach (ItemDrop drop in ItemDrop.s_instances.ToList())
                if (drop && Vector3.Distance(drop.transform.position, player.transform.position) <= range && drop.Interact(player, false, false))
                    args.Context?.AddString("Picked up " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " x" + drop.m_itemData.m_stack);
        });
        new ConsoleCommand("give", "[item] [amount] - puts items into your inventory", args =>
        {
            Player player = Me(args);
            if (player == null || args.Length < 2) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(args[1]);
            if (prefab == null) { args.Context?.AddString("Missing item " + args[1]); return; }
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = args.TryParameterInt(2, out int a) ? a : 1;
            args.Context?.AddString(player.GetInventory().AddItem(item) ? "Added " + prefab.name + " x" + item.m_stack : "No room.");
        }, isCheat: true);
        new ConsoleCommand("inventory", "Lists your inventory", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                args.Context?.AddString(string.Format("{0} x{1} q{2} at {3}{4}", item.PrefabName(), item.m_stack, item.m_quality, item.m_gridPos, item.m_equipped ? " (equipped)" : ""));
        });
        new ConsoleCommand("tooltip", "[item] - shows an inventory item's tooltip", args =>
        {
            Player player = Me(args);
            ItemDrop.ItemData item = player != null && args.Length > 1 ? FindItem(player, args[1]) : null;
            if (item == null) { args.Context?.AddString("You have no " + (args.Length > 1 ? args[1] : "item")); return; }
            foreach (string line in item.GetTooltip().Split('\n')) args.Context?.AddString(line);
        });
        new ConsoleCommand("equip", "[item] - equips an item from your inventory", args =>
        {
            Player player = Me(args);
            ItemDrop.ItemData item = player != null && args.Length > 1 ? FindItem(player, args[1]) : null;
            args.Context?.AddString(item != null && player.EquipItem(item) ? "Equipped " + item.PrefabName() : "Can't equip that.");
        });
        new ConsoleCommand("unequip", "[item] - unequips an item", args =>
        {
            Player player = Me(args);
            ItemDrop.ItemData item = player != null && args.Length > 1 ? FindItem(player, args[1]) : null;
            if (item != null && player.IsItemEquiped(item)) { player.UnequipItem(item); args.Context?.AddString("Unequipped " + item.PrefabName()); }
            else args.Context?.AddString("Not equipped.");
        });
        new ConsoleCommand("block", "[on|off] - raises or lowers your shield", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            player.m_blocking = args.Length < 2 || args[1] != "off";
            args.Context?.AddString(player.IsBlocking() ? "Blocking" : player.m_blocking ? "No shield equipped" : "Not blocking");
        });
        new ConsoleCommand("use", "[item] - uses an item (equips it, or offers it to the altar or stand you stand at)", args =>
        {
            Player player = Me(args);
            ItemDrop.ItemData item = player != null && args.Length > 1 ? FindItem(player, args[1]) : null;
            if (item == null) { args.Context?.AddString("You have no " + (args.Length > 1 ? args[1] : "item")); return; }
            player.UseItem(player.GetInventory(), item, true);
        });
        new ConsoleCommand("interact", "Interacts with what is nearest (chest, altar, item stand, item, tame)", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            MonoBehaviour near = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(m => m is Container || m is OfferingBowl || m is ItemStand || m is ItemDrop || m is Tameable t && t.IsTamed())
                .Where(m => Vector3.Distance(m.transform.position, player.transform.position) <= 3f)
                .OrderBy(m => Vector3.Distance(m.transform.position, player.transform.position)).FirstOrDefault();
            bool done = near switch
            {
                Container c => c.Interact(player, false, false),
                OfferingBowl b => b.Interact(player, false, false),
                ItemStand s => s.Interact(player, false, false),
                ItemDrop d => d.Interact(player, false, false),
                Tameable t => t.Interact(player, false, false),
                _ => false
            };
            args.Context?.AddString(near == null ? "Nothing to interact with." : (done ? "Used " : "Can't use ") + Utils.GetPrefabName(near.gameObject));
        });
        new ConsoleCommand("build", "[piece] - builds a piece in front of you", args =>
        {
            Player player = Me(args);
            GameObject prefab = player != null && args.Length > 1 ? ZNetScene.instance.GetPrefab(args[1]) : null;
            args.Context?.AddString(prefab != null && player.TryPlacePiece(prefab.GetComponent<Piece>()) ? "Built " + prefab.name : "Can't build that.");
        });
        new ConsoleCommand("store", "[item] [amount] - puts items into the nearest container", args => Transfer(args, true));
        new ConsoleCommand("take", "[item] [amount] - takes items out of the nearest container", args => Transfer(args, false));
        new ConsoleCommand("look", "Shows the text of what is nearest (altar, stand, chest, item, creature)", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            MonoBehaviour near = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(m => (m is OfferingBowl || m is ItemStand || m is Container || m is ItemDrop || m is Character) && m != player &&
                            Vector3.Distance(m.transform.position, player.transform.position) <= 5f)
                .OrderBy(m => Vector3.Distance(m.transform.position, player.transform.position)).FirstOrDefault();
            string text = near switch
            {
                OfferingBowl b => b.GetHoverText(),
                ItemStand s => s.m_name + (s.HaveAttachment() ? " (" + s.GetAttachedItem() + ")" : ""),
                Container c => Localization.instance.Localize(c.GetHoverName()) + " (" + c.GetInventory().NrOfItems() + " items)",
                ItemDrop d => d.GetHoverText(),
                Character c => c.GetHoverName(),
                _ => "Nothing near."
            };
            foreach (string line in text.Split('\n')) args.Context?.AddString(line);
        });
        new ConsoleCommand("tame", "[range] - tames the creatures near you", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            float range = args.TryParameterFloat(1, out float r) ? r : 10f;
            foreach (Tameable t in FindObjectsByType<Tameable>(FindObjectsSortMode.None))
                if (Vector3.Distance(t.transform.position, player.transform.position) <= range && !t.IsTamed()) { t.Tame(); args.Context?.AddString("Tamed " + Utils.GetPrefabName(t.gameObject)); }
        }, isCheat: true);
        new ConsoleCommand("goto", "[x] [z] | [prefab] - moves you there (next to the nearest such object)", args =>
        {
            Player player = Me(args);
            if (player == null || args.Length < 2) return;
            Vector3 target;
            if (args.TryParameterFloat(1, out float x) && args.TryParameterFloat(2, out float z)) target = new Vector3(x, 0f, z);
            else
            {
                ZNetView view = ZNetScene.instance.m_instances.Values.Where(v => v && Utils.GetPrefabName(v.gameObject).Equals(args[1], StringComparison.OrdinalIgnoreCase))
                    .OrderBy(v => Vector3.Distance(v.transform.position, player.transform.position)).FirstOrDefault();
                if (view == null) { args.Context?.AddString("No " + args[1] + " loaded."); return; }
                target = view.transform.position + view.transform.forward * 2f;
            }
            player.transform.position = target;
            player.m_nview.GetZDO().SetPosition(target);
            args.Context?.AddString(string.Format(CultureInfo.InvariantCulture, "Moved to {0}", target));
        });
        new ConsoleCommand("pos", "Prints your position and biome", args =>
        {
            Player player = Me(args);
            if (player != null) args.Context?.AddString(string.Format(CultureInfo.InvariantCulture, "Player position (X,Y,Z): {0} {1}", player.transform.position, player.GetCurrentBiome()));
        });
        new ConsoleCommand("nearby", "[range] - lists the creatures, items and pieces near you", args =>
        {
            Player player = Me(args);
            if (player == null) return;
            float range = args.TryParameterFloat(1, out float r) ? r : 30f;
            foreach (Character c in Character.GetAllCharacters().Where(c => c && c != player && Vector3.Distance(c.transform.position, player.transform.position) <= range))
                args.Context?.AddString(Describe(c, player.transform.position));
            foreach (ItemDrop d in ItemDrop.s_instances.Where(d => d && Vector3.Distance(d.transform.position, player.transform.position) <= range))
                args.Context?.AddString(string.Format(CultureInfo.InvariantCulture, "item {0} x{1} at {2:0.#}m", Utils.GetPrefabName(d.gameObject), d.m_itemData.m_stack, Vector3.Distance(d.transform.position, player.transform.position)));
            foreach (ZNetView v in ZNetScene.instance.m_instances.Values.Where(v => v && (v.GetComponent<Container>() || v.GetComponentInChildren<OfferingBowl>() || v.GetComponent<ItemStand>()) &&
                                                                                   Vector3.Distance(v.transform.position, player.transform.position) <= range))
                args.Context?.AddString(string.Format(CultureInfo.InvariantCulture, "{0} at {1:0.#}m", Utils.GetPrefabName(v.gameObject), Vector3.Distance(v.transform.position, player.transform.position)));
        });
        new ConsoleCommand("setkey", "[name] - sets a global key", args => { if (args.Length > 1) { ZoneSystem.instance.SetGlobalKey(string.Join(" ", args.Args.Skip(1))); args.Context?.AddString("Setting global key " + args[1]); } }, isCheat: true);
        new ConsoleCommand("removekey", "[name] - removes a global key", args => { if (args.Length > 1) { ZoneSystem.instance.RemoveGlobalKey(args[1]); args.Context?.AddString("Removing global key " + args[1]); } }, isCheat: true);
        new ConsoleCommand("listkeys", "Lists the global keys", args =>
        {
            foreach (KeyValuePair<string, string> key in ZoneSystem.instance.m_globalKeysValues) args.Context?.AddString(key.Key + (key.Value.Length > 0 ? " " + key.Value : ""));
        });
        new ConsoleCommand("skiptime", "[seconds] - moves the world clock on", args =>
        {
            ZNet.instance.m_netTime += args.TryParameterFloat(1, out float s) ? s : 240f;
            args.Context?.AddString(string.Format(CultureInfo.InvariantCulture, "Skipping to {0:0} (day fraction {1:0.00})", ZNet.instance.GetTimeSeconds(), EnvMan.instance.GetDayFraction()));
        }, isCheat: true);
        new ConsoleCommand("env", "[name] - forces an environment", args => EnvMan.instance.SetForceEnvironment(args.Length > 1 ? args[1] : ""), isCheat: true);
        new ConsoleCommand("spawns", "[on|off] - natural spawning", args =>
        {
            if (args.Length > 1) SpawnSystem.m_spawnsEnabled = args[1] != "off";
            args.Context?.AddString("Natural spawns " + (SpawnSystem.m_spawnsEnabled ? "on" : "off"));
        }, isCheat: true);
        new ConsoleCommand("test", "[name] - toggles a test flag", args =>
        {
            if (args.Length < 2) { m_showTests = !m_showTests; args.Context?.AddString("Tests " + m_showTests); return; }
            if (!m_testList.Remove(args[1])) m_testList[args[1]] = args.Length > 2 ? args[2] : "";
            args.Context?.AddString("Test " + args[1] + " " + m_testList.ContainsKey(args[1]));
        }, isCheat: true);
        new ConsoleCommand("save", "Saves the world and your character", args =>
        {
            Game.instance?.SaveAll();
            args.Context?.AddString("World saved");
        });
    }
}

/// <summary>The game's console: runs the lines typed into it (the host feeds them).</summary>
public class Console : Terminal
{
    public static Console instance;

    [NonSerialized] public bool m_visible;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// The other stand-ins share this assembly, so their unqualified Console.WriteLine lands on this
    /// global class instead of System.Console; it is handed on.
    /// </summary>
    public static void WriteLine(object value) => System.Console.WriteLine(value);
}
