// Stands in for the framework's UI-kit controls (Crucible.UI's KitButton, GameButtons,
// KitAlmanacDialog, KitAlmanacNumber, KitTooltip and KitForged): labels, buttons and a number
// field built as GameObjects with TextMeshPro texts, placed from the parent's top-left corner.
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class KitButton
    {
        /// <summary>A button with a caption text child; onClick runs when it is clicked.</summary>
        public static Button Create(Transform parent, string id, string caption, Action onClick, Vector2 position, Vector2 size)
        {
            if (parent == null) return null;
            RectTransform rect = KitLayout.Child(parent, id, position, size);
            Image image = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            if (onClick != null) button.onClick.AddListener(() => onClick());
            KitAlmanacDialog.Label(rect, "Caption", caption, Vector2.zero, size, 16f).alignment = TextAlignmentOptions.Center;
            return button;
        }
    }

    public static class GameButtons
    {
        /// <summary>Sets the caption text of a button.</summary>
        public static void Caption(GameObject button, string text)
        {
            TMP_Text caption = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (caption != null) caption.text = text ?? "";
        }
    }

    /// <summary>The almanac-style dialog's building blocks; Active is the dialog open now, if any.</summary>
    public sealed class KitAlmanacDialog
    {
        private KitAlmanacDialog() { }

        public static KitAlmanacDialog Active { get; private set; }

        public static TMP_Text Label(Transform parent, string id, string text, Vector2 position, Vector2 size, float fontSize)
        {
            RectTransform rect = KitLayout.Child(parent, id, position, size);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = KitCanvas.Font;
            label.fontSize = fontSize;
            label.text = text ?? "";
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Anchors rect at the parent's top-left and places it there, y counting down.</summary>
        public static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.pivot = new Vector2(0, 1);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }

    /// <summary>A text entry of the kit; Submit is what the player's Enter does.</summary>
    public sealed class KitField
    {
        private readonly Func<string, bool> valid;
        private readonly Action<string> submit;

        public Selectable Input { get; }
        public TMP_Text Text { get; }

        internal KitField(Selectable input, TMP_Text text, Func<string, bool> valid, Action<string> submit)
        { Input = input; Text = text; this.valid = valid; this.submit = submit; }

        /// <summary>Host: the player enters text; it is kept and submitted only when valid.</summary>
        public bool Submit(string value)
        {
            if (value == null || (valid != null && !valid(value))) return false;
            Text.text = value;
            submit?.Invoke(value);
            return true;
        }
    }

    /// <summary>A number with a field, a less and a more button and a slider.</summary>
    public sealed class KitAlmanacNumber : IDisposable
    {
        private readonly GameObject root;
        private readonly float minimum, maximum;

        public KitField Field { get; }
        public Button Less { get; }
        public Button More { get; }
        public Slider Slider { get; }

        private KitAlmanacNumber(GameObject root, KitField field, Button less, Button more, Slider slider, float minimum, float maximum)
        { this.root = root; Field = field; Less = less; More = more; Slider = slider; this.minimum = minimum; this.maximum = maximum; }

        /// <summary>
        /// step turns a signed increment into the next text; the slider's 0..1 share maps onto
        /// minimum..maximum and submits format(value).
        /// </summary>
        public static KitAlmanacNumber Create(Transform parent, string id, Vector2 position, Vector2 size, string value,
            Func<string, bool> valid, Action<string> submit, Func<float, string> step, float minimum = 0, float maximum = 1,
            double increment = 1, bool wholeNumbers = false, Func<float, string> format = null)
        {
            if (parent == null) return null;
            RectTransform rect = KitLayout.Child(parent, id, position, size);
            float row = size.y / 2;
            RectTransform input = KitLayout.Child(rect, "Field", new Vector2(row + 8, 0), new Vector2(size.x - 2 * (row + 8), row));
            Selectable selectable = input.gameObject.AddComponent<Selectable>();
            TMP_Text text = KitAlmanacDialog.Label(input, "Text", value, Vector2.zero, input.sizeDelta, 16f);
            var field = new KitField(selectable, text, valid, submit);
            Button less = KitButton.Create(rect, "Less", "-", () => field.Submit(step?.Invoke(-(float)increment)), Vector2.zero, new Vector2(row, row));
            Button more = KitButton.Create(rect, "More", "+", () => field.Submit(step?.Invoke((float)increment)), new Vector2(size.x - row, 0), new Vector2(row, row));
            RectTransform bar = KitLayout.Child(rect, "Slider", new Vector2(0, -row), new Vector2(size.x, row));
            Slider slider = bar.gameObject.AddComponent<Slider>();
            slider.onValueChanged.AddListener(share =>
            {
                float number = minimum + share * (maximum - minimum);
                if (wholeNumbers) number = Mathf.Round(number);
                field.Submit(format != null ? format(number) : number.ToString(CultureInfo.InvariantCulture));
            });
            var result = new KitAlmanacNumber(rect.gameObject, field, less, more, slider, minimum, maximum);
            result.Set(value);
            return result;
        }

        /// <summary>Shows value, and its share on the slider, without submitting it.</summary>
        public void Set(string value)
        {
            if (Field.Text != null) Field.Text.text = value ?? "";
            if (Slider != null && maximum > minimum && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
                Slider.SetValueWithoutNotify((number - minimum) / (maximum - minimum));
        }

        public void Dispose() { if (root != null) UnityEngine.Object.Destroy(root); }
    }

    /// <summary>The title and text a menu control shows as its tooltip.</summary>
    public sealed class KitTooltip : MonoBehaviour
    {
        public string Title { get; private set; } = "";
        public string Text { get; private set; } = "";

        public static void SetMenu(GameObject control, string title, string text)
        {
            if (control == null) return;
            KitTooltip tooltip = control.GetComponent<KitTooltip>() ?? control.AddComponent<KitTooltip>();
            tooltip.Title = title ?? ""; tooltip.Text = text ?? "";
        }
    }

    public static class KitForged
    {
        /// <summary>Gives rect the kit's inset frame: a dark background behind its contents.</summary>
        public static void Inset(RectTransform rect, int border)
        {
            if (rect == null) return;
            Image image = rect.GetComponent<Image>() ?? rect.gameObject.AddComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.35f);
            image.raycastTarget = false;
        }
    }
}
