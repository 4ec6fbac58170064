/*
 * Runs a death-recap feature from a per-frame Tick that receives a host GameObject. Tick checks
 * the session, world and local-player ownership. While recording is enabled it starts frame
 * capture and updates the store, and it opens or closes a replay window when the shortcut is
 * pressed. The window is built the first time Open runs and then reused. Its widgets are kept in
 * static fields, and DrawReplay refreshes them from the selected death, the playback position and
 * that death's hits. RecapStore's Changed event only sets a flag, which Tick reads on the next
 * frame. Reset tears down capture, stored data, the window and all cached state.
 */
using System;
using System.Globalization;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Wildblood.Adopted.Recap;
using ZalraRia.Wildblood.Adopted.Recap.Window;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Wildblood.Runtime {
    internal static class WildbloodRecap {
        /// <summary>
        /// Session generation the recorder is bound to; -1 means unbound, and together with no
        /// capture and no window it lets Reset return early.
        /// </summary>
        private static long generation = -1;
        /// <summary>
        /// Player ID that the recorded data belongs to; 0 means none yet, so the first profile seen
        /// is adopted without a Reset.
        /// </summary>
        private static long profile;
        /// <summary>
        /// Index of the frame currently uploaded into texture; -1 forces the next DrawReplay to
        /// upload one.
        /// </summary>
        private static int frame = -1;
        private static Player actor;
        private static FrameGrabber capture;
        private static KitWindow window;
        private static TMP_Text title;
        private static TMP_Text summary;
        private static TMP_Text clock;
        private static TMP_Text hits;
        private static TMP_Text empty;
        private static RawImage image;
        private static Texture2D texture;
        private static Button play;
        private static KitAlmanacNumber timeline;
        /// <summary>
        /// The selected death and its index into RecapStore.Deaths; a higher index is older, since
        /// the "older" button adds one.
        /// </summary>
        private static DeathRecap selected;
        private static int death;
        /// <summary>
        /// Playback position in seconds; Seek keeps it within 0 to the selected clip's Duration.
        /// </summary>
        private static float position;
        private static bool playing;
        /// <summary>
        /// Set by the store's Changed event and read in Tick, so the selection is rebuilt on the
        /// main update path.
        /// </summary>
        private static bool changed;
        internal static bool IsOpen => window?.IsOpen ?? false;
        /// <summary>
        /// The world UID check makes sure the loaded world is the one the session has authority
        /// for.
        /// </summary>
        private static bool OwnerAvailable => Plugin.NativeRulesReady
            && Plugin.AllowsUi
            && WildbloodModules.Active(WildbloodModule.Recap)
            && Cyribex.Crucible.Plugin.Session.AuthorityReady
            && Cyribex.Crucible.Plugin.Session.WorldId != 0
            && ZNet.instance != null
            && ZNet.m_world != null
            && ZNet.instance.GetWorldUID() == Cyribex.Crucible.Plugin.Session.WorldId;
        /// <summary>
        /// Adds to OwnerAvailable the need for a local player with a nonzero ID that owns its own
        /// network view.
        /// </summary>
        private static bool Available => OwnerAvailable
            && Player.m_localPlayer != null
            && Player.m_localPlayer.GetPlayerID() != 0
            && Player.m_localPlayer.m_nview != null
            && Player.m_localPlayer.m_nview.IsValid()
            && Player.m_localPlayer.m_nview.IsOwner();
        /// <summary>
        /// Records only for the exact player object and ID that Tick last bound, so frames and hits
        /// are never mixed across players or sessions.
        /// </summary>
        internal static bool Recording => Available
            && Plugin.Settings.Get<bool>(WildbloodSettings.Recap.RecordDeaths)
            && actor == Player.m_localPlayer
            && generation == Cyribex.Crucible.Plugin.Session.Generation
            && profile == Player.m_localPlayer.GetPlayerID();

        /// <summary>
        /// Order matters: ownership is checked first, then binding, then capture, then input, and
        /// the window refresh comes last.
        /// </summary>
        internal static void Tick(GameObject host) {
            if(!OwnerAvailable) {
                Reset();
                return;
            }
            var ownerChanged = generation != Cyribex.Crucible.Plugin.Session.Generation;
            if(ownerChanged) Reset();
            // With no usable local player, capture and pending data are dropped but the generation
            // is kept. That stops the next usable tick from counting as an owner change. The
            // profile is also kept, so a different profile still triggers the Reset below. The
            // window is closed, not destroyed.
            if(!Available) {
                StopCapture();
                RecapStore.CancelPending();
                HitLog.Clear();
                FrameRing.Clear();
                actor = null;
                generation = Cyribex.Crucible.Plugin.Session.Generation;
                window?.Close();
                return;
            }
            var profileId = Player.m_localPlayer.GetPlayerID();
            // A different profile in the same session would otherwise inherit the previous
            // player's recaps, so the store is fully reset and then rebound.
            if(profile != 0 && profile != profileId) {
                Reset();
                ownerChanged = true;
            }
            // Binds the current generation, profile and player object, starting from empty hit and
            // frame buffers.
            if(ownerChanged || actor != Player.m_localPlayer) {
                StopCapture();
                RecapStore.CancelPending();
                HitLog.Clear();
                FrameRing.Clear();
                generation = Cyribex.Crucible.Plugin.Session.Generation;
                profile = profileId;
                actor = Player.m_localPlayer;
            }
            if(Recording) {
                // The encoder starts before the component is added. If AddComponent throws, the
                // encoder is stopped again before the exception is rethrown.
                if(capture == null) {
                    FrameEncoder.Start();
                    try { capture = host.AddComponent<FrameGrabber>(); } catch { FrameEncoder.Stop(); throw; }
                }
                RecapStore.Update();
            } else if(capture != null) {
                StopCapture();
                RecapStore.CancelPending();
                HitLog.Clear();
                FrameRing.Clear();
            }
            // The input context follows the window state, so the same shortcut opens the window
            // during gameplay and closes it from the menu.
            if(MeadworksInput.Pressed(Plugin.Settings.Shortcut(WildbloodSettings.Recap.RecapKey), IsOpen ? InputContext.Menu : InputContext.Gameplay)) {
                if(IsOpen) window.Close();
                else Open();
            }
            if(!IsOpen) return;
            // Select(death) re-clamps the index in case the list shrank. It also swaps in a new
            // selection when the old DeathRecap object is gone.
            if(changed || selected != null && !RecapStore.Deaths.Contains(selected)) {
                changed = false;
                Select(death);
            }
            PadScrub();
            // Unscaled time keeps playback at real speed whatever the game's time scale is;
            // playback stops once it reaches the end of the clip.
            if(playing && selected != null) {
                position = Mathf.Min(selected.Duration, position + Time.unscaledDeltaTime);
                if(position >= selected.Duration) playing = false;
            }
            DrawReplay();
        }

        /// <summary>
        /// The encoder is stopped even when no component exists. The component is disabled first
        /// because Destroy only takes effect later in the frame.
        /// </summary>
        private static void StopCapture() {
            FrameEncoder.Stop();
            if(capture != null) {
                capture.enabled = false;
                UnityEngine.Object.Destroy(capture);
            }
            capture = null;
        }

        private static string T(string key) => WildbloodText.Text("recap_" + key);
        private static string F(string key, params object[] args) => WildbloodText.Format("recap_" + key, args);
        /// <summary>
        /// Null becomes an empty string, and anything longer than 256 characters is cut to its
        /// first 256.
        /// </summary>
        private static string Literal(string text) => (text ?? "").Length <= 256 ? text ?? "" : text.Substring(0, 256);

        private static TMP_Text Label(string name, string value, Vector2 at, Vector2 size, float font = 16) {
            var text = KitAlmanacDialog.Label(window.Panel, name, value, at, size, font);
            text.overflowMode = TextOverflowModes.Truncate;
            return text;
        }

        /// <summary>
        /// The click runs only if the recap is still available at click time. The x and y arguments
        /// place the button in the window's focus grid. Close and play are created with their
        /// localized captions as ids, so play is matched against T("play"), and any id not matched
        /// earlier falls through to the "close" help key.
        /// </summary>
        private static Button Button(string id, string caption, Action click, Vector2 at, Vector2 size, int x, int y) {
            var button = KitButton.Create(window.Panel, id, caption, () => {
                if(Available) click();
            }, at, size);
            var detail = id == "EarlierDeath" ? "older" :
                id == "LaterDeath" ? "newer" :
                id == "Back" ? "back" :
                id == "Forward" ? "forward" :
                id == "Death" ? "death" :
                id == "PriorHit" ? "previous_hit" :
                id == "NextHit" ? "next_hit" :
                id == T("play") ? "play" : "close";
            KitTooltip.SetMenu(button.gameObject, caption, T("help_" + detail));
            window.Focusable(button, x, y);
            return button;
        }

        internal static bool MenuAvailable => Available;

        internal static void OpenFromMenu() {
            if(!IsOpen) Open();
        }

        internal static void Close() => window?.Close();

        /// <summary>
        /// Needs a usable player and a loaded font. The widget tree is built only when no panel
        /// exists yet, and later opens reuse it.
        /// </summary>
        internal static void Open() {
            if(!Available || KitCanvas.Font == null) return;
            if(window?.Panel == null) {
                window = KitWindow.Create("WildbloodRecap", new Vector2(900, 600), null, false, false);
                if(window == null) return;
	                // The insets are added before the labels so that the later siblings draw over
	                // them.
	                WildbloodInsets.Add(window.Panel, "VideoInset", new Vector2(20, -104), new Vector2(580, 300));
	                WildbloodInsets.Add(window.Panel, "HitsInset", new Vector2(620, -104), new Vector2(260, 300));
                title = Label("Title", "Wildblood · " + T("title"), new Vector2(20, -12), new Vector2(650, 32), 24);
                if(KitCanvas.Heading != null) title.font = KitCanvas.Heading;
                Button(T("close"), T("close"), () => window?.Close(), new Vector2(740, -12), new Vector2(140, 32), 6, 0);
                // Older means a higher index, so "older" adds one and "newer" subtracts one;
                // Select clamps both ends.
                Button("EarlierDeath", T("older"), () => Select(death + 1), new Vector2(20, -54), new Vector2(150, 32), 0, 1);
                Button("LaterDeath", T("newer"), () => Select(death - 1), new Vector2(180, -54), new Vector2(150, 32), 1, 1);
                summary = Label("Summary", "", new Vector2(350, -54), new Vector2(530, 50), 14);

                // A fixed 580x300 container for the video. The AspectRatioFitter in FitInParent
                // mode sizes the image inside it, using the ratio DrawReplay sets.
                var videoBounds = new GameObject("VideoBounds", typeof(RectTransform));
                videoBounds.transform.SetParent(window.Panel, false);
                KitAlmanacDialog.Place((RectTransform)videoBounds.transform, new Vector2(20, -104), new Vector2(580, 300));
                var video = new GameObject("Video", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
                video.transform.SetParent(videoBounds.transform, false);
                image = video.GetComponent<RawImage>();
                image.raycastTarget = false;
                video.GetComponent<AspectRatioFitter>().aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                empty = Label("VideoStatus", T("no_video"), new Vector2(40, -214), new Vector2(540, 80), 16);
                hits = Label("Hits", "", new Vector2(620, -104), new Vector2(260, 300), 15);
                clock = Label("Clock", "", new Vector2(20, -410), new Vector2(860, 28), 16);
                // Typed text is accepted only if it parses invariantly as a finite number from 0
                // to the clip's Duration, and committing it seeks there. The step callback returns
                // position plus the step, clamped and written with one decimal.
                timeline = KitAlmanacNumber.Create(window.Panel, "Timeline", new Vector2(20, -444), new Vector2(860, 76),
                    "0", text => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0 && value <= (selected?.Duration ?? 0),
                    text => {
                        if(Available && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) Seek(value);
                    }, direction => Mathf.Clamp(position + direction, 0, selected?.Duration ?? 0).ToString("0.0", CultureInfo.InvariantCulture),
                    0, 32, 0.1, false, value => value.ToString("0.0", CultureInfo.InvariantCulture));
                window.Focusable(timeline.Less, 0, 2);
                window.Focusable(timeline.Field.Input, 1, 2);
                window.Focusable(timeline.More, 2, 2);
                KitTooltip.SetMenu(timeline.Less.gameObject, T("back"), T("help_back"));
                KitTooltip.SetMenu(timeline.More.gameObject, T("forward"), T("help_forward"));
                KitTooltip.SetMenu(timeline.Field.Input.gameObject, T("title"), T("help_time"));
                // The slider's own listeners are replaced so that its 0–1 value maps to seconds;
                // for example, 0.25 on a 20 s clip seeks to 5 s.
                if(timeline.Slider != null) {
                    timeline.Slider.transform.localScale = Vector3.one;
                    timeline.Slider.onValueChanged.RemoveAllListeners();
                    timeline.Slider.onValueChanged.AddListener(share => {
                        if(Available && selected != null) Seek(share * selected.Duration);
                    });
                    window.Focusable(timeline.Slider, 3, 2);
                    KitTooltip.SetMenu(timeline.Slider.gameObject, T("title"), T("help_timeline"));
                }
                // Pressing play at the end of the clip rewinds to 0 before toggling, so a finished
                // clip replays.
                play = Button(T("play"), T("play"), () => {
                    if(selected != null) {
                        if(position >= selected.Duration) Seek(0);
                        playing = !playing;
                    }
                }, new Vector2(20, -536), new Vector2(135, 38), 0, 3);
                Button("Back", T("back"), () => Seek(position - 1), new Vector2(165, -536), new Vector2(135, 38), 1, 3);
                Button("Forward", T("forward"), () => Seek(position + 1), new Vector2(310, -536), new Vector2(135, 38), 2, 3);
                Button("Death", T("death"), () => Seek(selected?.DeathAt ?? 0), new Vector2(455, -536), new Vector2(135, 38), 3, 3);
                Button("PriorHit", T("previous_hit"), () => SeekHit(-1), new Vector2(600, -536), new Vector2(135, 38), 4, 3);
	                Button("NextHit", T("next_hit"), () => SeekHit(1), new Vector2(745, -536), new Vector2(135, 38), 5, 3);
                // These subscriptions run only when the window is first built; Reset unsubscribes
                // from Changed before the window is rebuilt.
                window.Closed += () => playing = false;
                RecapStore.Changed += OnChanged;
            }
            window.Open();
            // Every open starts at index 0, the end the "newer" button moves toward, and
            // highlights play for pad navigation.
            Select(0);
            if(play != null && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(play.gameObject);
        }

        private static void OnChanged() => changed = true;

        /// <summary>
        /// Clamps into the list; for example, index 5 with 3 deaths becomes 2. With no deaths,
        /// Math.Max keeps the range at 0..0 and selected becomes null. The texture is destroyed and
        /// frame is reset so the new clip uploads afresh.
        /// </summary>
        private static void Select(int index) {
            death = Mathf.Clamp(index, 0, Math.Max(0, RecapStore.Deaths.Count - 1));
            selected = RecapStore.Deaths.Count == 0 ? null : RecapStore.Deaths[death];
            playing = false;
            frame = -1;
            position = 0;
            if(texture != null) {
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
            if(image != null) image.texture = null;
            DrawReplay();
        }

        /// <summary>
        /// Any seek pauses playback and clamps to the clip; with nothing selected the position
        /// becomes 0.
        /// </summary>
        private static void Seek(float value) {
            playing = false;
            position = Mathf.Clamp(value, 0, selected?.Duration ?? 0);
            DrawReplay();
        }

        /// <summary>
        /// If the position is within 0.05 s of the hit HitAt returns, backward steps to the one
        /// before it; otherwise backward seeks to that hit itself. Forward always takes the next
        /// index. The clamp keeps the result in range, so an index of -1 seeks to the first hit.
        /// </summary>
        private static void SeekHit(int direction) {
            if(selected == null || selected.Hits.Count == 0) return;
            var index = selected.HitAt(position);
            if(direction < 0 && index >= 0 && Mathf.Abs(selected.HitTime(index) - position) < 0.05f) index--;
            else if(direction > 0) index++;
            Seek(selected.HitTime(Mathf.Clamp(index, 0, selected.Hits.Count - 1)));
        }

        /// <summary>
        /// The D-pad scrubs only when menu input is allowed, nothing is being typed, no dialog is
        /// up and the highlighted object is inside this panel. The loop below also gives up if any
        /// active sibling after the panel is drawn on top of it.
        /// </summary>
        private static void PadScrub() {
            if(!MeadworksInput.Allows(InputContext.Menu) || MeadworksInput.Typing || KitAlmanacDialog.Active != null || window == null) return;
            var highlight = EventSystem.current?.currentSelectedGameObject;
            if(highlight == null || !highlight.activeInHierarchy || !highlight.transform.IsChildOf(window.Panel)) return;
            var parent = window.Panel.parent;
            for(int child = window.Panel.GetSiblingIndex() + 1; parent != null && child < parent.childCount; child++)
                if(parent.GetChild(child).gameObject.activeInHierarchy) return;
            if(MeadworksInput.PadDown(PadButton.DpadLeft)) {
                // The press is consumed so that other pad handlers in this frame do not also act
                // on it.
                MeadworksInput.PadConsume(PadButton.DpadLeft);
                Seek(position - 1);
            } else if(MeadworksInput.PadDown(PadButton.DpadRight)) {
                MeadworksInput.PadConsume(PadButton.DpadRight);
                Seek(position + 1);
            }
        }

        /// <summary>
        /// Does nothing until all widgets are built. Otherwise it rewrites every label, the
        /// picture, the timeline and the play caption from the current state.
        /// </summary>
        private static void DrawReplay() {
            if(window == null || title == null || summary == null || hits == null || clock == null || empty == null || image == null) return;
            title.text = selected == null ? "Wildblood · " + T("title") : "Wildblood · " + Literal(selected.Killer);
            summary.text = selected == null ? T("no_deaths") : F("summary", F("when", selected.Day, selected.Clock.ToString("HH:mm", CultureInfo.InvariantCulture)), death + 1,
                RecapStore.Deaths.Count, Math.Round(selected.Hits.Sum(hit => hit.Damage)));
            // Before the first kept frame the first one shows, as RecapPictures.Thumbnail does.
            var index = selected?.HasVideo == true ? Math.Max(0, selected.FrameAt(position)) : -1;
            // A frame is decoded only when the index changes. If Show fails, frame is left as it
            // was, so the next draw tries again.
            if(selected != null && index >= 0 && index != frame) {
                texture ??= RecapPictures.NewTexture("WildbloodRecapPlayback");
                if(RecapPictures.Show(texture, selected.Frames[index])) {
                    image.texture = texture;
                    // Math.Max guards against a zero-height texture when computing the ratio.
                    image.GetComponent<AspectRatioFitter>().aspectRatio = (float)texture.width / Math.Max(1, texture.height);
                    frame = index;
                }
            }
            // The picture shows only when the death has video and a texture was uploaded;
            // otherwise the "no video" label takes its place.
            image.enabled = (selected?.HasVideo ?? false) && image.texture != null;
            empty.gameObject.SetActive(!image.enabled);
            clock.text = F("clock", RecapText.Clip(position), RecapText.Clip(selected?.Duration ?? 0), RecapText.Clip(selected?.DeathAt ?? 0));
            timeline?.Set(position.ToString("0.0", CultureInfo.InvariantCulture));
            // Setting the slider without notifying keeps its listener from calling Seek again
            // while it is being redrawn.
            timeline?.Slider?.SetValueWithoutNotify(selected == null || selected.Duration <= 0 ? 0 : position / selected.Duration);
            if(play != null) {
                var caption = playing ? T("pause") : T("play");
                GameButtons.Caption(play.gameObject, caption);
                KitTooltip.SetMenu(play.gameObject, caption, T("help_play"));
            }
            if(selected == null) {
                hits.text = F("hits", 0);
                return;
            }
            var hit = selected.HitAt(position);
            // Shows up to five hits, starting two before the current one; for example, hit 6 skips
            // 4 and lists hits 4 to 8, and hit -1 starts from 0. Each entry gives its time
            // relative to the clip start, the attacker or the source, its damage and health
            // figures, and at most four parts.
            hits.text = F("hits", selected.Hits.Count) + "\n" + string.Join("\n\n", selected.Hits.Skip(Math.Max(0, hit - 2)).Take(5).Select(item =>
                RecapText.Clip(item.Time - selected.Start) + " · " + Literal(item.Attacker.Length > 0 ? item.Attacker : item.Source) + "\n" +
                F("damage", Math.Round(item.Damage), Math.Ceiling(item.Health), Math.Round(item.MaxHealth)) + "\n" +
                string.Join(" · ", item.Parts.Take(4).Select(part => Literal(part.Key) + " " + Math.Round(part.Value)))));
        }

        /// <summary>
        /// Skips the work if nothing is bound. Otherwise it stops capture, clears the store and
        /// buffers, destroys the window and texture and sets every field back to its unbound value,
        /// so the next Tick starts over.
        /// </summary>
        internal static void Reset() {
            if(generation < 0 && capture == null && window == null) return;
            StopCapture();
            RecapStore.Reset();
            HitLog.Clear();
            FrameRing.Clear();
            RecapStore.Changed -= OnChanged;
            timeline?.Dispose();
            timeline = null;
            if(window != null) {
                window.Close();
                window.Destroy();
                window = null;
            }
            if(texture != null) UnityEngine.Object.Destroy(texture);
            texture = null;
            selected = null;
            actor = null;
            generation = -1;
            profile = 0;
            image = null;
            empty = null;
            hits = null;
            clock = null;
            summary = null;
            title = null;
            play = null;
            playing = changed = false;
            death = 0;
            frame = -1;
            position = 0;
        }
    }
}
