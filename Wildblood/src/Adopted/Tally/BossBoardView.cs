/*
 * Shows boss damage boards in two forms: a timed HUD preview of the top rows, and a paged window
 * of twelve rows per page. It also registers a "damage" console command that reopens the latest
 * board or asks for one through BossBoardRecall. Tick, when called repeatedly, drives the view: it
 * resets everything when the view becomes unavailable or the session generation changes, and it
 * expires or drops a stale request. It then shows a newly published BossBoard.Latest and hides or
 * rebuilds the HUD panel. Select caches the sorted rows that both Preview and DrawWindow read. All
 * state is static, so Reset and Shutdown are what release the UI objects and the command.
 */
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Wildblood.Adopted.Tally
{
    internal static class BossBoardView
    {
        /// <summary>
        /// PageSize sets both the rows per page and the number of row labels built. At 40-unit
        /// spacing, row 12 ends near y -556, just above the buttons at -600.
        /// </summary>
        const int PageSize = 12;
        static KitHudPanel panel; static Transform hudOwner; static TMP_Text preview; static Button open;
        static KitWindow window; static TMP_Text heading, pageText; static Button previous, next; static readonly TMP_Text[] names = new TMP_Text[PageSize], damage = new TMP_Text[PageSize];
        /// <summary>
        /// The -1 values for drawnPage and language force a redraw and a caption refresh on the
        /// next Tick.
        /// </summary>
        static BossBoard observed, selected, cachedBoard; static DamageTally.Entry[] cachedRows = Array.Empty<DamageTally.Entry>(); static string previewText = ""; static int drawnPage = -1, page, language = -1;
        /// <summary>
        /// A generation of -1 never matches, so the first Tick resets the view and records the
        /// current session generation.
        /// </summary>
        static long generation = -1; static global::Terminal.ConsoleCommand command; static Action<BossBoard> pending; static global::Terminal waitingContext; static Player waitingActor;
        /// <summary>
        /// The waiting fields record who asked for the pending request, so Tick can drop it if the
        /// player, profile or RPC bus changes. CancelRequest bumps epoch, so stale callbacks ignore
        /// themselves.
        /// </summary>
        static global::ZRoutedRpc waitingBus; static long waitingProfile; static int epoch;
        /// <summary>
        /// hideAt follows scaled Time.time, while waitingUntil uses unscaled time, so the request
        /// timeout still runs when game time is paused. explicitPreview marks a preview opened by
        /// Replay, which shows even with the DamageBoard setting off.
        /// </summary>
        static float hideAt, waitingUntil; static bool explicitPreview;
        static bool Available => EnemyHudPatch.Available && WildbloodModules.Active(WildbloodModule.Bosses);
        static string T(string key) => WildbloodText.Text("board_" + key);
        static string F(string key, params object[] values) => WildbloodText.Format("board_" + key, values);
        /// <summary>
        /// Cuts text to 256 characters and turns control characters into spaces, so "A\nB" becomes
        /// "A B" and cannot add lines to the preview. Null or empty input gives "".
        /// </summary>
        static string Literal(string value) => string.IsNullOrEmpty(value) ? "" : new string((value.Length > 256 ? value.Substring(0, 256) : value).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        internal static void Tick()
        {
            // While the view is unavailable, Reset runs on every call. A generation change resets
            // it once, then the new generation is stored.
            EnsureCommand(); if (!Available || generation != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation) { Reset(); generation = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation; if (!Available) return; }
            // On timeout the context is copied first, because CancelRequest clears waitingContext
            // before the message is written.
            if (pending != null && (waitingActor == null || waitingActor != Player.m_localPlayer || waitingActor.GetPlayerID() != waitingProfile || waitingBus != ZRoutedRpc.instance)) CancelRequest(); else if (pending != null && Time.unscaledTime >= waitingUntil) { var waiting = waitingContext; CancelRequest(); if (waiting != null) waiting.AddString(T("timeout")); }
            // The comparison is by reference, so each new board object triggers Show once. Replay
            // also sets observed, so a board it opened is not shown a second time here.
            var current = BossBoard.Latest; if (!ReferenceEquals(current, observed)) { observed = current; if (current != null) Show(current); }
            // Clearing drawnPage and previewText makes the window and the preview rebuild in the
            // new language.
            if (language != WildbloodText.LanguageVersion) { language = WildbloodText.LanguageVersion; drawnPage = -1; previewText = ""; if (open != null) GameButtons.Caption(open.gameObject, T("open")); }
            if (window?.IsOpen == true && drawnPage != page) DrawWindow();
            var hudRoot = Hud.instance != null ? Hud.instance.m_rootObject?.transform : null;
            // If the panel's root was destroyed or the HUD root was replaced, the panel is
            // released and built again lazily below.
            if (panel != null && (panel.Root == null || hudOwner != hudRoot)) ReleasePanel();
            bool show = selected != null && Time.time < hideAt && hudRoot != null && Player.m_localPlayer != null && !Hud.IsUserHidden() && !Minimap.IsOpen() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !KitWindows.HudBlocked &&
                window?.IsOpen != true && (explicitPreview || Plugin.Settings.Get<bool>(WildbloodSettings.Bosses.DamageBoard));
            // Hidden through Update rather than destroyed, so the panel is reused the next time it
            // shows.
            if (!show) { panel?.Update(false, false, 1, 1); return; }
            if (panel == null && !BuildPanel(hudRoot)) return;
            // An empty previewText means stale; both Select and a language change clear it.
            if (previewText.Length == 0) previewText = Preview(selected);
            if (preview.text != previewText) preview.text = previewText;
            // The second argument is true only while the cursor is unlocked and visible.
            panel.Update(true, ZCursor.LockState != CursorLockMode.Locked && ZCursor.IsVisible, 1, 1);
        }
        /// <summary>
        /// Automatic previews honour the DamageBoard setting and last DamageBoardSeconds, counted
        /// in scaled time.
        /// </summary>
        public static void Show(BossBoard board) { if (!Available || !Plugin.Settings.Get<bool>(WildbloodSettings.Bosses.DamageBoard)) return; Select(board); explicitPreview = false; hideAt = Time.time + Plugin.Settings.Get<int>(WildbloodSettings.Display.DamageBoardSeconds); }
        public static bool Replay(BossBoard board)
        {
            // Returns false when the UI kit, its font or its front canvas is missing; the console
            // command then reports that the board is unavailable.
            if (!Available || !CrucibleUiPlugin.Active || KitCanvas.Font == null || KitCanvas.Front == null) return false;
            Select(board); observed = board; explicitPreview = true; page = 0; hideAt = Time.time + Plugin.Settings.Get<int>(WildbloodSettings.Display.DamageBoardSeconds);
            if (window == null)
            {
                // The window and its widgets are built once and kept in static fields until Reset
                // destroys them.
                window = KitWindow.Create("WildbloodBossBoard", new Vector2(720f, 680f)); if (window == null) return false;
                WildbloodInsets.Add(window.Panel, "BoardInset", new Vector2(20f, -76f), new Vector2(680f, 500f));
                heading = Label(window.Panel, "Heading", new Vector2(20f, -18f), new Vector2(680f, 48f), 21f); if (KitCanvas.Heading != null) heading.font = KitCanvas.Heading;
                // Row i sits at y = -82 - 40i, so row 0 is at -82 and row 11 at -522. Damage
                // labels are right-aligned in their own column.
                for (int i = 0; i < PageSize; i++) { names[i] = Label(window.Panel, "Player" + i, new Vector2(30f, -82f - i * 40f), new Vector2(490f, 34f), 17f); damage[i] = Label(window.Panel, "Damage" + i, new Vector2(530f, -82f - i * 40f), new Vector2(160f, 34f), 17f); damage[i].alignment = TextAlignmentOptions.TopRight; }
                previous = KitButton.Create(window.Panel, "Previous", T("previous"), () => ChangePage(-1), new Vector2(20f, -600f), new Vector2(170f, 38f));
                next = KitButton.Create(window.Panel, "Next", T("next"), () => ChangePage(1), new Vector2(200f, -600f), new Vector2(170f, 38f));
                window.Focusable(previous, 0); window.Focusable(next, 1);
                pageText = Label(window.Panel, "Page", new Vector2(390f, -600f), new Vector2(300f, 38f), 16f);
            }
            // The window is drawn after Open so it shows the selected board at page 0.
            window.Open(); DrawWindow(); return true;
        }
        /// <summary>
        /// Page count rounds up, with a minimum of one: 25 entries give (25+11)/12 = 3 pages,
        /// clamped to indices 0..2. DrawWindow clamps again against the cached rows.
        /// </summary>
        static void ChangePage(int direction) { if (!Available || selected == null || window?.IsOpen != true) return; int last = Math.Max(1, (selected.Entries.Count + PageSize - 1) / PageSize); page = Mathf.Clamp(page + direction, 0, last - 1); DrawWindow(); }
        /// <summary>
        /// Rich text is off, so tags inside player names print literally; text that is too long is
        /// truncated.
        /// </summary>
        static TMP_Text Label(Transform parent, string id, Vector2 at, Vector2 size, float font) { var text = KitAlmanacDialog.Label(parent, id, "", at, size, font); text.richText = false; text.overflowMode = TextOverflowModes.Truncate; return text; }
        /// <summary>
        /// The boss name is passed through Localization when it exists, then cleaned by Literal.
        /// </summary>
        static string BossName(BossBoard board) => Literal(global::Localization.instance != null ? global::Localization.instance.Localize(board.BossName) : board.BossName);
        static void Select(BossBoard board)
        {
            selected = board; drawnPage = -1; previewText = "";
            // Rows are sorted by damage from high to low, with ties broken by ascending Id, and
            // capped at BossBoard.MaxRows. Selecting the same board again keeps the cached array.
            if (!ReferenceEquals(cachedBoard, board)) { cachedBoard = board; cachedRows = board.Entries.OrderByDescending(row => row.Damage).ThenBy(row => row.Id).Take(BossBoard.MaxRows).ToArray(); }
        }
        /// <summary>
        /// Any board other than the cached one yields no rows.
        /// </summary>
        static DamageTally.Entry[] Rows(BossBoard board) => ReferenceEquals(board, cachedBoard) ? cachedRows : Array.Empty<DamageTally.Entry>();
        /// <summary>
        /// "N0" rounds to whole numbers with the current culture's grouping, e.g. 12345.6 gives
        /// "12,346" under en-US.
        /// </summary>
        static string Amount(float value) => value.ToString("N0", CultureInfo.CurrentCulture);
        /// <summary>
        /// Shows the top six rows. With 9 rows, three are hidden and the "more" line reports 3.
        /// </summary>
        static string Preview(BossBoard board) { var rows = Rows(board); return F("defeated", BossName(board)) + "\n" + string.Join("\n", rows.Take(6).Select(row => Literal(row.Name) + "   " + Amount(row.Damage))) + (rows.Length > 6 ? "\n" + F("more", rows.Length - 6) : ""); }
        static void DrawWindow()
        {
            // The minimum of one page lets an empty board show page 1 of 1. With 13 rows there are
            // 2 pages, and page 2 holds one row.
            if (selected == null || heading == null || pageText == null) return; var rows = Rows(selected); int last = Math.Max(1, (rows.Length + PageSize - 1) / PageSize); page = Mathf.Clamp(page, 0, last - 1); drawnPage = page;
            // Captions are reapplied on each draw, so a language change also reaches the buttons.
            if (previous != null) GameButtons.Caption(previous.gameObject, T("previous")); if (next != null) GameButtons.Caption(next.gameObject, T("next"));
            heading.text = "Wildblood · " + F("defeated", BossName(selected)); pageText.text = F("page", page + 1, last);
            // Labels past the last row are blanked, so rows from an earlier page or board do not
            // linger.
            for (int i = 0; i < PageSize; i++) { int index = page * PageSize + i; names[i].text = index < rows.Length ? Literal(rows[index].Name) : ""; damage[i].text = index < rows.Length ? Amount(rows[index].Damage) : ""; }
        }
        static bool BuildPanel(Transform root)
        {
            if (!CrucibleUiPlugin.Active || KitCanvas.Font == null) return false;
            // The panel is 250 high, so y = height/2 - 125 centres it vertically, floored at 0.
            float height = root is RectTransform rect ? rect.rect.height : Screen.height;
            panel = KitHudPanel.Create(root, "WildbloodBossBoard", new Vector2(400f, 250f), new Vector2(48f, Mathf.Max(0f, height * .5f - 125f)),
                "com.cyribex.wildblood", "WildbloodBossBoard");
            if (panel == null) return false;
            hudOwner = root;
            preview = Label(panel.Content, "Damage", new Vector2(14f, -10f), new Vector2(372f, 195f), 16f);
            // The click handler checks again, because the panel can outlive the selection or the
            // module's availability.
            open = KitButton.Create(panel.Content, "FullBoard", T("open"), () => { if (Available && selected != null) Replay(selected); }, new Vector2(14f, -206f), new Vector2(372f, 32f));
            if (open != null) panel.SetInteractive(open.GetComponent<Graphic>());
            return true;
        }
        internal static void EnsureCommand()
        {
            // Registers the command only once, and skips it if some other "damage" command already
            // exists.
            if (!Plugin.AllowsUi || command != null || Terminal.commands.ContainsKey("damage")) return;
            command = new global::Terminal.ConsoleCommand("damage", T("help"), args =>
            {
                // Any argument after the command name only prints the help text.
                if (args.Args.Length != 1) { args.Context?.AddString(T("help")); return; }
                if (!Available) { args.Context?.AddString(T("unavailable")); return; }
                var current = BossBoard.Latest;
                // A locally held board is replayed at once, without a request.
                if (current != null) { if (!Replay(current)) args.Context?.AddString(T("unavailable")); return; }
                // An older request is dropped first, which bumps epoch so its callback becomes
                // void.
                CancelRequest();
                long currentGeneration = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
                var bus = ZRoutedRpc.instance; var player = Player.m_localPlayer; long profile = player != null ? player.GetPlayerID() : 0;
                int currentEpoch = epoch;
                waitingContext = args.Context; waitingActor = player; waitingProfile = profile; waitingBus = bus; pending = answer =>
                {
                    // The answer is ignored if the epoch, session, bus, player or profile differs
                    // from those captured when the command ran.
                    if (!Available || BossBoardView.epoch != currentEpoch || ZalraRia.Cyribex.Crucible.Plugin.Session.Generation != currentGeneration || bus != ZRoutedRpc.instance || player == null || player != Player.m_localPlayer || player.GetPlayerID() != profile) return;
                    // The callback clears the wait itself rather than calling CancelRequest, so
                    // epoch is not bumped and CancelPending is not called.
                    BossBoardView.pending = null; waitingContext = null; waitingActor = null; waitingBus = null; waitingProfile = 0;
                    if (answer != null) Replay(answer); else if (args.Context != null) args.Context.AddString(T("none"));
                };
                // A five-second timeout in unscaled time, enforced by Tick.
                waitingUntil = Time.unscaledTime + 5f;
                if (!BossBoardRecall.Request(pending)) { CancelRequest(); args.Context?.AddString(T("none")); return; }
                // A server answering at once (this peer is the server) has already cleared the wait.
                if (pending != null) args.Context?.AddString(T("waiting"));
            });
        }
        /// <summary>
        /// Bumping epoch voids every callback created before this call, even if none is pending.
        /// </summary>
        static void CancelRequest() { if (pending != null) BossBoardRecall.CancelPending(pending); pending = null; waitingContext = null; waitingActor = null; waitingBus = null; waitingProfile = 0; epoch++; }
        static void ReleasePanel() { panel?.Dispose(); panel = null; hudOwner = null; preview = null; open = null; }
        internal static void Reset()
        {
            // The window is closed before it is destroyed, and every widget reference is cleared,
            // so a later Replay builds a new one.
            CancelRequest(); ReleasePanel(); if (window != null) { window.Close(); window.Destroy(); window = null; } pageText = heading = null; next = previous = null;
            Array.Clear(names, 0, names.Length); Array.Clear(damage, 0, damage.Length);
            cachedBoard = selected = observed = null; cachedRows = Array.Empty<DamageTally.Entry>(); previewText = ""; drawnPage = language = -1; page = 0; hideAt = 0; explicitPreview = false;
        }
        internal static void Shutdown()
        {
            Reset();
            // Removes "damage" only while the registry still holds this command, leaving any other
            // registration in place.
            if (command != null && Terminal.commands.TryGetValue("damage", out var existing) && existing == command) Terminal.commands.Remove("damage");
            // A generation of -1 makes the next Tick reset again and register the command anew.
            command = null; generation = -1;
        }
    }
}
