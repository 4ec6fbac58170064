using System;
using System.Collections.Generic;
using System.Text;
using ZalraRia.Wildblood.Adopted.Config;
using ZalraRia.Wildblood.Adopted.Patches;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Wildblood.Adopted.Display;

/// <summary>
/// Names an elite's traits on a line above its name, for as long as the hud stays up.
///
/// A line rather than a tag because the player has to keep seeing it -- an aspect
/// that only shows while it is being looked at does not change how the fight is read.
/// </summary>
public sealed class TraitLine : MonoBehaviour
{
    internal const string ObjectName = "Wildblood_TraitLine";

    private const string Separator = " · ";

    /// <summary>
    /// Size of the trait names against the creature's own name, which reads as the
    /// larger of the two:  it identifies the thing on screen, while the traits say
    /// how it is built.
    /// </summary>
    private const float SizeRatio = 0.72f;

    /// <summary>
    /// Space between the top of the name's glyphs and the line, in canvas units.
    /// </summary>
    private const float Gap = 1f;

    /// <summary>
    /// How many frames may pass before the plain name is resolved again through
    /// the localisation, when the line itself has not changed.
    /// </summary>
    private const int NameRefreshFrames = 30;

    /// <summary>
    /// True while EnemyHud.Update is placing the huds, i.e. while the name must
    /// be read without its markup.
    /// </summary>
    internal static bool InHudUpdate;

    /// <summary>
    /// The alerted and aware icons, lifted above the line while it shows and returned afterwards.
    /// </summary>
    private readonly Mark[] _marks = new Mark[2];
    private Character _character;
    private TMP_Text _name;
    private const float MarkGap = 2f;
    private TextMeshProUGUI _text;
    private int _mask = -1, _extras = -1, _language = -1;
    /// <summary>
    /// Far enough back that the first Refresh always resolves the plain name.
    /// </summary>
    private int _nameFrame = -1000;
    private long _modifiers = -1;
    private bool _within = true;
    private string _plain = "";
    private Aspect _aspect;
    private bool _removed;

    /// <summary>
    /// Characters whose hud carries a trait line and so shows the plain name.
    /// </summary>
    private static readonly HashSet<Character> PlainNames = new HashSet<Character>();

    /// <summary>
    /// Only during EnemyHud.Update, so the name elsewhere keeps its markup.
    /// </summary>
    internal static bool ShowsPlainName(Character character) =>
        InHudUpdate && character != null && PlainNames.Contains(character);

    /// <summary>
    /// Puts or takes off the line for one hud.  Called every frame for every
    /// enemy hud, so this stays cheap when there is nothing to do.
    /// </summary>
    internal static void Apply(EnemyHud.HudData data, EliteController controller)
    {
        Character character = data.m_character;
        TraitLine line = data.m_gui.GetComponent<TraitLine>();

        // Any of these removes an existing line, which also gives the name back as the game shows
        // it.
        if (!Configuration.TraitNamesAboveName.Value ||
            !Configuration.ShowTraitNames.Value ||
            data.m_name == null ||
            data.m_isMount ||
            character.IsBoss() ||
            CreatureKarmaManager.IsBossHudOnly(character) ||
            Disguise.Holds(character))
        {
            if (line != null) line.Remove();
            return;
        }

        // Created the first time a hud qualifies; later frames only refresh it.
        if (line == null) line = Create(data);
        line.Refresh(controller, data.m_gui);
    }

    private static TraitLine Create(EnemyHud.HudData data)
    {
        TraitLine line = data.m_gui.AddComponent<TraitLine>();
        line._character = data.m_character;
        line._name = data.m_name;
        line._marks[0].Rect = data.m_alerted;
        line._marks[1].Rect = data.m_aware;

        GameObject obj = new GameObject(ObjectName, typeof(RectTransform));
        obj.SetActive(false);   // shows only once there is a trait to read
        RectTransform rect = (RectTransform)obj.transform;
        // Child of the name, so it moves and scales with it.
        rect.SetParent(data.m_name.transform, false);

        RectTransform nameRect = data.m_name.rectTransform;

        // Anchored at the name's pivot, so it stays centred on the name.
        rect.anchorMin = rect.anchorMax = nameRect.pivot;
        // Bottom-centre pivot: the anchored y is the line's bottom and the text grows upwards.
        rect.pivot = new Vector2(0.5f, 0f);
        rect.sizeDelta = new Vector2(Mathf.Max(200f, nameRect.rect.width), 20f);

        TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
        CreatureModifierManager.ApplyNameFont(text, data.m_name);
        text.raycastTarget = false;
        // Trait names are shown as written; angle brackets in them are not read as tags.
        text.richText = false;
        text.enableAutoSizing = false;
        text.alignment = TextAlignmentOptions.Bottom;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        line._text = text;
        // From here the hud shows the plain name, which Refresh writes each frame.
        PlainNames.Add(data.m_character);
        return line;
    }

    private void Refresh(EliteController controller, GameObject gui)
    {
        CreatureTraits traits = controller.Traits;
        long modifiers = CreatureModifierManager.HudModifierMask(_character, gui);

        bool within = HoverNamePatch.Within(_character);
        int language = WildbloodText.LanguageVersion;
        bool dirty = traits.Mask != _mask ||
                     traits.Aspect != _aspect ||
                     traits.ExtraAspects != _extras ||
                     modifiers != _modifiers ||
                     language != _language ||
                     within != _within;

        if (dirty)
        {
            _mask = traits.Mask; _aspect = traits.Aspect; _extras = traits.ExtraAspects;
            _modifiers = modifiers; _language = language; _within = within;
            // Outside the hover range the line is emptied, which hides it and returns the icons.
            string text = within ? Build(traits, modifiers) : "";
            _text.text = text;
            if (_text.gameObject.activeSelf != text.Length > 0) _text.gameObject.SetActive(text.Length > 0);
        }

        // The plain name is resolved again when the line changed, and otherwise
        // only every NameRefreshFrames frames.
        int frame = Time.frameCount;
        // Resolved when the line changed, otherwise only every NameRefreshFrames frames.
        if (dirty || frame - _nameFrame >= NameRefreshFrames)
        {
            _nameFrame = frame;
            _plain = global::Localization.instance != null
                ? global::Localization.instance.Localize(HoverNamePatch.Plain(_character))
                : HoverNamePatch.Plain(_character);
        }

        // Written only when it differs, so an unchanged name does not rebuild the text.
        if (!string.Equals(_name.text, _plain, StringComparison.Ordinal))
        {
            _name.text = _plain;
        }

        if (_text.gameObject.activeSelf)
        {
            Place();
            LiftMarks();
        }
        else
        {
            RestoreMarks();
        }
    }

    /// <summary>
    /// Shared buffers reused by every Build call, cleared on entry.
    /// </summary>
    private static readonly List<string> Names = new List<string>();
    /// <summary>
    /// Case is ignored, so "Frost" and "frost" appear once.
    /// </summary>
    private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Joins the names of the aspects, mutations and hud modifiers, each once.
    /// </summary>
    private static string Build(CreatureTraits traits, long modifiers)
    {
        Names.Clear();
        foreach (Aspect aspect in traits.Aspects())
            Names.Add(WildbloodText.Text("aspect_" + aspect.ToString().ToLowerInvariant()));

        foreach (Mutation mutation in traits.Active())
            Names.Add(WildbloodText.Text("mutation_" + mutation.ToString().ToLowerInvariant()));

        CreatureModifierManager.AddHudModifierNames(modifiers, Names);

        Seen.Clear();
        StringBuilder sb = new StringBuilder();
        foreach (string name in Names)
        {
            // Null and blank names are skipped and repeats dropped, keeping first order: "Swift",
            // " swift", "Armored" joins to "Swift · Armored".
            string word = (name ?? "").Trim();
            if (word.Length == 0 || !Seen.Add(word)) continue;
            if (sb.Length > 0) sb.Append(Separator);
            sb.Append(word);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Sizes and tints the line and sets it just above the name's glyphs.
    /// </summary>
    private void Place()
    {
        // A name at 20 gives 14.4; the floor of 8 keeps a name at 10 at 8 rather than 7.2.
        float size = Mathf.Max(8f, _name.fontSize * SizeRatio);
        if (!Mathf.Approximately(_text.fontSize, size))
            _text.fontSize = size;

        // The same colour as the name.
        if (_text.color != _name.color)
            _text.color = _name.color;

        // The name's glyph bounds; before they are built, an estimate from the
        // font size.
        Bounds bounds = _name.textBounds;
        float ascent = bounds.size.y > 0f ? bounds.max.y : _name.fontSize * 0.6f;

        // Centred over the name's own glyphs.
        float centerX = bounds.size.x > 0f ? bounds.center.x : 0f;

        Vector2 target = new Vector2(centerX, ascent + Gap);
        RectTransform rect = _text.rectTransform;
        if ((rect.anchoredPosition - target).sqrMagnitude > 0.01f)
            rect.anchoredPosition = target;

        // Height from the font size rather than from a measurement.
        float height = Mathf.Ceil(size * 1.25f);
        if (!Mathf.Approximately(rect.sizeDelta.y, height))
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, height);
    }

    private static readonly Vector3[] Corners = new Vector3[4];

    private struct Mark
    {
        internal RectTransform Rect;
        internal Vector2 Native;
        internal bool Moved;
    }

    private void LiftMarks()
    {
        // Corners 1 and 2 are the top-left and top-right, so this is the middle of the line's top
        // edge. It is taken before the loop reuses Corners.
        _text.rectTransform.GetWorldCorners(Corners);
        Vector3 top = (Corners[1] + Corners[2]) * 0.5f;

        for (int i = 0; i < _marks.Length; i++)
        {
            RectTransform rect = _marks[i].Rect;
            if (rect == null) continue;

            if (rect.parent is not RectTransform holder) continue;

            if (!_marks[i].Moved)
            {
                // Native is taken only on the first lift, so RestoreMarks returns the icon to the
                // game's own position, not to a lifted one.
                _marks[i] = new Mark { Rect = rect, Native = rect.anchoredPosition, Moved = true };
            }

            rect.GetWorldCorners(Corners);
            // Bottom-centre of the icon in its parent's space. Taking away the current offset
            // gives where it would sit at Native.
            Vector2 centre = (Vector2)holder.InverseTransformPoint((Corners[0] + Corners[3]) * 0.5f);
            Vector2 current = rect.anchoredPosition - _marks[i].Native;

            // Moves the icon so its bottom-centre sits MarkGap above the line's top.
            Vector2 target = _marks[i].Native +
                             ((Vector2)holder.InverseTransformPoint(top) + new Vector2(0f, MarkGap) - (centre - current));

            if ((rect.anchoredPosition - target).sqrMagnitude > 0.01f)
                rect.anchoredPosition = target;
        }
    }

    private void RestoreMarks()
    {
        for (int i = 0; i < _marks.Length; i++)
        {
            if (!_marks[i].Moved) continue;
            if (_marks[i].Rect != null)
                _marks[i].Rect.anchoredPosition = _marks[i].Native;
            _marks[i].Moved = false;
        }
    }

    internal void Remove()
    {
        // A second call does nothing. The OnDestroy that Destroy(this) triggers repeats the
        // cleanup harmlessly: the set removal is repeatable and no mark is still moved.
        if (_removed) return;
        _removed = true;
        PlainNames.Remove(_character);
        RestoreMarks();

        // The name as the game shows it.
        if (_name != null && _character != null && global::Localization.instance != null)
            _name.text = global::Localization.instance.Localize(_character.GetHoverName());

        if (_text != null)
        {
            // Destroy takes effect only at the end of the frame; deactivating hides the line at
            // once.
            _text.gameObject.SetActive(false);
            Destroy(_text.gameObject);
        }

        enabled = false;
        Destroy(this);
    }

    private void OnDestroy()
    {
        PlainNames.Remove(_character);
        RestoreMarks();
        if (_text != null) Destroy(_text.gameObject);
    }

    // --- Read-only access for other huds -------------------------------------

    private static TraitLine Of(Character character)
    {
        if (character == null || EnemyHud.instance == null) return null;
        if (!EnemyHud.instance.m_huds.TryGetValue(character, out EnemyHud.HudData data) || data.m_gui == null) return null;
        TraitLine line = data.m_gui.GetComponent<TraitLine>();
        // A line already removed but not yet destroyed counts as absent.
        return line != null && !line._removed ? line : null;
    }

    /// <summary>True if this character's hud carries a trait line.</summary>
    public static bool IsActive(Character character)
    {
        TraitLine line = Of(character);
        // Only a visible line with text counts as active.
        return line != null && line._text != null && line._text.gameObject.activeInHierarchy && line._text.text.Length > 0;
    }

    /// <summary>
    /// The RectTransform of the line's own TMP text, or null if the character
    /// has no trait line.
    /// </summary>
    public static RectTransform LineRect(Character character)
    {
        TraitLine line = Of(character);
        return line != null && line._text != null ? line._text.rectTransform : null;
    }

    /// <summary>The line's current text, or "" when the character has no trait line.</summary>
    public static string LineText(Character character)
    {
        TraitLine line = Of(character);
        return line != null && line._text != null ? line._text.text : "";
    }
}
