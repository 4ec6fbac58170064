using System.Linq;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Wildblood.Adopted.Display;

/// <summary>
/// Shows an elite's own stars over its name, for as long as the hud stays up: one large star for
/// every five, then a small star for each one left, each a copy of the game's star sized by the
/// display settings and, while Colored Stars is on, in the colour of its first mutation.
/// </summary>
public sealed class StarBadge : MonoBehaviour
{
    internal const string ObjectName = "Wildblood_Stars";

    private EnemyHud.HudData _data;
    private GameObject _row;
    private int _stars = -1;
    private float _small, _large;
    private Color? _tint;

    /// <summary>
    /// Puts or takes off the badge for one hud. Called every frame for every enemy hud, so it
    /// builds the row only when what it shows changed.
    /// </summary>
    internal static void Apply(EnemyHud.HudData data, EliteController controller)
    {
        StarBadge badge = data.m_gui.GetComponent<StarBadge>();
        // Boss bars and mounts keep the game's own stars.
        if (!WildbloodModules.Active(WildbloodModule.StarBadge) || data.m_level2 == null || data.m_isMount || data.m_character.IsBoss())
        {
            if (badge != null) badge.Remove();
            return;
        }
        if (badge == null)
        {
            badge = data.m_gui.AddComponent<StarBadge>();
            badge._data = data;
        }
        badge.Refresh(controller.Traits);
        // The game's own level stars give way to the badge.
        if (WildbloodModules.Active(WildbloodModule.StarDsp))
        {
            data.m_level2.SetActive(false);
            if (data.m_level3 != null) data.m_level3.SetActive(false);
        }
    }

    private void Refresh(CreatureTraits traits)
    {
        WildbloodConfig settings = Plugin.Settings;
        float small = settings?.Get(WildbloodSettings.Display.SmallStarSize) ?? 1.3f;
        float large = settings?.Get(WildbloodSettings.Display.LargeStarSize) ?? 2.2f;
        Color? tint = settings?.Get(WildbloodSettings.Display.ColouredStars) != false && traits.Active().Any()
            ? PaletteSettings.Of(traits.Active().First())
            : null;
        if (_row != null && traits.Stars == _stars && small == _small && large == _large && tint == _tint) return;
        _stars = traits.Stars; _small = small; _large = large; _tint = tint;
        if (_row != null) Destroy(_row);

        // The row takes the game's stars' place; each star is a copy of the game's one-star mark.
        RectTransform native = (RectTransform)_data.m_level2.transform;
        _row = new GameObject(ObjectName, typeof(RectTransform));
        RectTransform row = (RectTransform)_row.transform;
        row.SetParent(native.parent, false);
        row.anchorMin = native.anchorMin;
        row.anchorMax = native.anchorMax;
        row.pivot = native.pivot;
        row.anchoredPosition = native.anchoredPosition;
        int largeStars = _stars / 5;
        float x = 0f;
        for (int i = 0; i < largeStars + _stars % 5; i++)
        {
            float size = i < largeStars ? large : small;
            GameObject star = Instantiate(_data.m_level2, row);
            star.name = i < largeStars ? "large" : "small";
            star.SetActive(true);
            RectTransform rect = (RectTransform)star.transform;
            rect.localScale = Vector3.one * size;
            float width = native.rect.width * size;
            rect.anchoredPosition = new Vector2(x + width * 0.5f, 0f);
            x += width;
            if (tint.HasValue)
                foreach (Graphic graphic in star.GetComponentsInChildren<Graphic>(true)) graphic.color = tint.Value;
        }
    }

    /// <summary>Takes the badge off; the game shows its own stars again on its next update.</summary>
    internal void Remove()
    {
        if (_row != null) Destroy(_row);
        _row = null;
        Destroy(this);
    }

    private void OnDestroy()
    {
        if (_row != null) Destroy(_row);
    }
}
