// Stands in for the game's screen parts: MessageHud (top-left and centre messages, kept in
// m_messages so a host can print them), Hud (the HUD root others attach to), EnemyHud (a name plate
// per creature near the local player: name text from GetHoverName, star objects per level),
// Minimap, InventoryGui (the open container), StoreGui, Menu, ZSFX and ZCursor.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, in order, as the player reads it.</summary>
    [NonSerialized] public List<string> m_messages = new List<string>();

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showFullAmount = false, bool localize = true)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = localize && Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        // The game draws the message on screen; this stub only appends it to m_messages, tagged
        // with its place, and never shows or expires it.
        m_messages.Add((type == MessageType.Center ? "[centre] " : "[top-left] ") + shown);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    [NonSerialized] public GameObject m_rootObject;
    [NonSerialized] public bool m_userHidden;

    public void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Empty here: in the game the HUD updates health, stamina, status effects and the rest every
    /// frame.
    /// </summary>
    public void Update() { }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public GameObject m_level2;
        public GameObject m_level3;
        public TMP_Text m_name;
        public RectTransform m_alerted;
        public RectTransform m_aware;
        public bool m_isMount;
        public float m_hoverTimer;
    }

    public static EnemyHud instance;

    public float m_maxShowDistance = 30f;

    [NonSerialized] public GameObject m_hudRoot;
    [NonSerialized] public GameObject m_baseHud;
    [NonSerialized] public GameObject m_baseHudBoss;
    [NonSerialized] public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public void Awake()
    {
        instance = this;
        m_hudRoot = new GameObject("EnemyHud", typeof(RectTransform));
        m_hudRoot.transform.SetParent(transform, false);
        m_baseHud = Template("BaseHud");
        m_baseHudBoss = Template("BaseHudBoss");
    }

    /// <summary>An inactive plate: name text, alerted/aware marks and the level stars.</summary>
    private GameObject Template(string name)
    {
        var root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(m_hudRoot.transform, false);
        root.SetActive(false);
        new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(root.transform, false);
        new GameObject("Alerted", typeof(RectTransform)).transform.SetParent(root.transform, false);
        new GameObject("Aware", typeof(RectTransform)).transform.SetParent(root.transform, false);
        // Each level object holds its star images: one at level 2, two from level 3.
        for (int level = 2; level <= 3; level++)
        {
            var stars = new GameObject("level_" + level, typeof(RectTransform));
            stars.transform.SetParent(root.transform, false);
            ((RectTransform)stars.transform).sizeDelta = new Vector2(16f * (level - 1), 16f);
            for (int i = 0; i < level - 1; i++) new GameObject("star", typeof(RectTransform), typeof(Image)).transform.SetParent(stars.transform, false);
        }
        return root;
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Unlike the game's plates, these show no health bar; each frame only the name, the stars and
    /// the alerted and aware marks are refreshed.
    /// </summary>
    public void Update()
    {
        Player player = Player.m_localPlayer;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character || character.IsPlayer() || character.IsDead() || player == null) continue;
            bool near = Vector3.Distance(character.transform.position, player.transform.position) <= m_maxShowDistance || character.IsBoss();
            if (near && !m_huds.ContainsKey(character)) ShowHud(character);
        }
        foreach (KeyValuePair<Character, HudData> pair in m_huds.ToList())
        {
            Character character = pair.Key;
            HudData data = pair.Value;
            if (!character || character.IsDead() || player == null ||
                !character.IsBoss() && Vector3.Distance(character.transform.position, player.transform.position) > m_maxShowDistance)
            {
                if (data.m_gui) Destroy(data.m_gui);
                m_huds.Remove(character);
                continue;
            }
            data.m_name.text = character.GetHoverName();
            data.m_level2.SetActive(character.GetLevel() == 2);
            data.m_level3.SetActive(character.GetLevel() >= 3);
            data.m_alerted.gameObject.SetActive(data.m_ai != null && data.m_ai.IsAlerted());
            data.m_aware.gameObject.SetActive(data.m_ai != null && data.m_ai.GetTargetCreature() != null);
        }
    }

    private void ShowHud(Character character)
    {
        GameObject gui = Instantiate<GameObject>(character.IsBoss() ? m_baseHudBoss : m_baseHud, m_hudRoot.transform);
        gui.SetActive(true);
        var data = new HudData
        {
            m_character = character,
            m_ai = character.GetBaseAI(),
            m_gui = gui,
            m_name = gui.transform.Find("Name").GetComponent<TMP_Text>(),
            m_alerted = (RectTransform)gui.transform.Find("Alerted"),
            m_aware = (RectTransform)gui.transform.Find("Aware"),
            m_level2 = gui.transform.Find("level_2").gameObject,
            m_level3 = gui.transform.Find("level_3").gameObject,
            m_isMount = false
        };
        m_huds[character] = data;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    [NonSerialized] public GameObject m_smallRoot;
    [NonSerialized] public RawImage m_mapImageSmall;
    [NonSerialized] public bool m_largeOpen;

    /// <summary>
    /// The game draws the explored map into this image; here the image stays blank, and nothing
    /// shown sets m_largeOpen.
    /// </summary>
    public void Awake()
    {
        instance = this;
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform, false);
        var image = new GameObject("map", typeof(RectTransform), typeof(RawImage));
        image.transform.SetParent(m_smallRoot.transform, false);
        m_mapImageSmall = image.GetComponent<RawImage>();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_largeOpen;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    [NonSerialized] public Container m_currentContainer;
    [NonSerialized] public bool m_visible;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>
    /// Unlike the game, nothing is shown: Show only records the container and the visible flag, and
    /// activeGroup is ignored.
    /// </summary>
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        if (m_currentContainer != null && m_currentContainer.m_nview != null && m_currentContainer.m_nview.IsValid())
            m_currentContainer.m_nview.InvokeRPC("RequestClose");
        m_currentContainer = null;
        m_visible = false;
    }
}

/// <summary>A trader's window; nothing trades here, it is only named by the plug-in.</summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public void Awake() => instance = this;
    /// <summary>
    /// Always false here, where the game reports whether a trader's window is open.
    /// </summary>
    public static bool IsVisible() => false;
}

/// <summary>The pause menu; never open here.</summary>
public class Menu : MonoBehaviour
{
    /// <summary>
    /// Always false here, where the game reports whether the pause menu is open.
    /// </summary>
    public static bool IsVisible() => false;
}

/// <summary>A sound effect player; nothing sounds here.</summary>
public class ZSFX : MonoBehaviour { }

/// <summary>The game's cursor state.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool IsVisible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }
}
