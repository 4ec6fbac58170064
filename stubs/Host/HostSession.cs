// The loader's and the game's part of a run: lays out the loader's folders under a root, starts the
// framework stand-in and then the plug-ins of the Wildblood assembly as the loader does, loads a
// world with the local (hosting, so admin) player, and runs console lines as a player types them.
// Each step returns what a player would see: new console lines, messages and notices, and the texts
// of open windows and visible HUD panels. Program.cs feeds it standard input; tests drive it directly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI;

namespace Wildblood.Host
{
    public sealed class HostSession
    {
        public const string WorldName = "World", PlayerName = "Player";
        /// <summary>Seconds of one frame, and the frames run after each command.</summary>
        public const float FrameSeconds = 1f / 30f;
        public const int FramesPerCommand = 10;

        private readonly StringBuilder pending = new StringBuilder();
        private readonly HashSet<KitNotice> noticesSeen = new HashSet<KitNotice>();
        private readonly List<GameObject> loaded = new List<GameObject>();
        private global::Console console;
        private MessageHud messages;
        private int consoleSeen, messagesSeen;

        public string Root { get; }
        public bool Running { get; private set; }
        /// <summary>The plug-ins the loader created, framework first.</summary>
        public IReadOnlyList<BaseUnityPlugin> Plugins => loaded.Where(go => go).SelectMany(go => go.GetComponents<BaseUnityPlugin>()).ToList();

        private HostSession(string root) => Root = Path.GetFullPath(root);

        /// <summary>
        /// Starts everything under root. otherPlugins are ids of further installed mods, listed in
        /// the loader's plug-in list before any plug-in wakes.
        /// </summary>
        public static HostSession Start(string root, params string[] otherPlugins)
        {
            var session = new HostSession(root);
            // A small screen: with no renderer a capture is blank, and a full-size one each frame only slows the run.
            Screen.width = 640; Screen.height = 360;
            Paths.BepInExRootPath = Path.Combine(session.Root, "BepInEx");
            Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
            foreach (string folder in new[] { "config", "plugins", "patchers", "cache" }) Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, folder));
            World.SaveRoot = Path.Combine(session.Root, "worlds_local");
            PlayerProfile.SaveRoot = Path.Combine(session.Root, "characters_local");

            // A new process of the game: natural spawns on again and no drop counters carried over;
            // the engine's dice start from one seed, so a session's run is repeatable.
            SpawnSystem.m_spawnsEnabled = true;
            UnityEngine.Random.InitState(1);
            CharacterDrop.s_pseudoCounter.Clear();
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos[Jotunn.Main.ModGuid] = new PluginInfo { Metadata = new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.30.2") };
            foreach (string id in otherPlugins) Chainloader.PluginInfos[id] = new PluginInfo { Metadata = new BepInPlugin(id, id, "1.0.0") };

            session.Load("Crucible", typeof(ZalraRia.Cyribex.Crucible.Plugin), typeof(CrucibleUiPlugin));
            Type[] wildblood = Assembly.Load("Wildblood").GetTypes()
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToArray();
            if (wildblood.Length == 0) session.Say("No plug-in carrying [BepInPlugin] found in Wildblood.dll.");
            else session.Load("Wildblood", wildblood);
            session.Running = true;
            Engine.Frame(FrameSeconds);
            session.LoadWorld();
            return session;
        }

        /// <summary>Adds the plug-ins whose dependencies are installed to a new GameObject, in order (each Awake runs at once).</summary>
        private void Load(string name, params Type[] plugins)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            loaded.Add(go);
            foreach (Type type in plugins)
            {
                string[] missing = type.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).Where(id => !Chainloader.PluginInfos.ContainsKey(id)).ToArray();
                if (missing.Length == 0) go.AddComponent(type);
                else Say("Could not load [" + type.GetCustomAttribute<BepInPlugin>().Name + "] because it has missing dependencies: " + string.Join(", ", missing));
            }
        }

        private void LoadWorld()
        {
            Game.StartWorld(WorldName, PlayerName);
            for (int i = 0; i < 100 && Player.m_localPlayer == null; i++) Engine.Frame(FrameSeconds);
            Say(Player.m_localPlayer != null ? "World " + WorldName + " loaded; " + PlayerName + " at " + Player.m_localPlayer.transform.position : "World " + WorldName + " loaded without a player.");
            Engine.RunFrames(FramesPerCommand, FrameSeconds);
        }

        /// <summary>
        /// Runs one typed line: a host command (frames N, wait SECONDS, press KEY, reload, quit) or a
        /// line for the game's console; then frames pass. Returns what the player sees new.
        /// </summary>
        public string Run(string line)
        {
            string[] words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!Running || words.Length == 0) return Output();
            switch (words[0].ToLowerInvariant())
            {
                case "frames":
                    return Frames(words.Length > 1 && int.TryParse(words[1], out int n) ? n : 1);
                case "wait":
                    Engine.RunFor(words.Length > 1 && float.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float s) ? s : 1f, FrameSeconds);
                    return Output();
                case "press":
                    if (words.Length < 2 || !Enum.TryParse(words[1], true, out KeyCode key)) { Say("Unknown key."); return Output(); }
                    Input.Press(key);
                    Engine.Frame(FrameSeconds);
                    Input.Release(key);
                    return Frames(FramesPerCommand);
                case "reload":
                    Reload();
                    return Output();
                case "quit":
                    Stop();
                    return Output();
            }
            if (global::Console.instance == null) Say("No console: no world is loaded.");
            else global::Console.instance.TryRunCommand(line.Trim());
            return Frames(FramesPerCommand);
        }

        /// <summary>Runs count frames and returns what the player sees new.</summary>
        public string Frames(int count)
        {
            Engine.RunFrames(count, FrameSeconds);
            return Output();
        }

        /// <summary>Saves and logs out of the world, then loads it again; the plug-ins stay.</summary>
        public void Reload()
        {
            pending.Append(Output());
            Game.instance?.Logout();
            Engine.Frame(FrameSeconds);
            LoadWorld();
        }

        /// <summary>Quits as the game does: saves, destroys the plug-ins (Wildblood's first, so OnDestroy runs while the framework is up), then empties the scene.</summary>
        public void Stop()
        {
            if (!Running) return;
            pending.Append(Output());
            Running = false;
            Game.instance?.SaveAll();
            for (int i = loaded.Count - 1; i >= 0; i--)
                if (loaded[i]) { UnityEngine.Object.Destroy(loaded[i]); Engine.Frame(FrameSeconds); }
            loaded.Clear();
            Engine.Reset();
            Say("Quit.");
        }

        private void Say(string text) => pending.AppendLine("[host] " + text);

        /// <summary>What is new for the player since the last call, and the open windows and visible HUD panels.</summary>
        public string Output()
        {
            var text = new StringBuilder(pending.ToString());
            pending.Clear();
            if (global::Console.instance != console) { console = global::Console.instance; consoleSeen = 0; }
            if (MessageHud.instance != messages) { messages = MessageHud.instance; messagesSeen = 0; }
            if (console != null) { foreach (string line in console.m_chatBuffer.Skip(consoleSeen)) text.AppendLine(line); consoleSeen = console.m_chatBuffer.Count; }
            if (messages != null) { foreach (string line in messages.m_messages.Skip(messagesSeen)) text.AppendLine(line); messagesSeen = messages.m_messages.Count; }
            foreach (var (owner, notice) in KitNotices.Shown)
                if (noticesSeen.Add(notice)) text.AppendLine("[notice " + owner + "] " + notice.Text);
            foreach (KitWindow window in KitWindows.Open) Block(text, "window " + window.Id, KitCanvas.Texts(window.Panel));
            foreach (KitHudPanel panel in KitHudPanel.Visible) Block(text, "hud " + panel.Id, KitCanvas.Texts(panel.Root));
            // The creatures' plates over their health bars: the star images shown on the plate, a boss's
            // bar's place on screen, then its texts.
            if (EnemyHud.instance != null)
                foreach (EnemyHud.HudData data in EnemyHud.instance.m_huds.Values.Where(d => d.m_gui && d.m_gui.activeInHierarchy))
                    Block(text, "plate " + Utils.GetPrefabName(data.m_character.gameObject) + " " + Stars(data.m_gui.transform) +
                        (data.m_character.IsBoss() ? " at " + ((RectTransform)data.m_gui.transform).anchoredPosition : ""), KitCanvas.Texts(data.m_gui.transform));
            return text.ToString();
        }

        /// <summary>
        /// The star images shown on a plate: <c>*</c> each at the game's size and colour, else
        /// <c>*x</c> its size against the game's, and <c>#</c> its colour when not white.
        /// </summary>
        private static string Stars(Transform plate)
        {
            var stars = new List<string>();
            foreach (Image image in plate.GetComponentsInChildren<Image>())
            {
                float scale = 1f;
                for (Transform at = image.transform; at != plate; at = at.parent) scale *= at.localScale.x;
                stars.Add("*" + (Mathf.Approximately(scale, 1f) ? "" : "x" + scale.ToString("0.##", CultureInfo.InvariantCulture)) +
                    (image.color == Color.white ? "" : "#" + ColorUtility.ToHtmlStringRGB(image.color)));
            }
            return stars.All(star => star == "*") ? string.Concat(stars) : string.Join(" ", stars);
        }

        private static void Block(StringBuilder text, string title, IEnumerable<string> lines)
        {
            text.AppendLine("[" + title + "]");
            foreach (string line in lines) text.AppendLine("  " + line.Replace("\n", "\n  "));
        }
    }
}
