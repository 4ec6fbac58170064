// Stands in for the framework's UI-kit notices (Crucible.UI's KitNotices, KitNotice and
// KitNoticeKind): an on-screen message owned by a product, built as a GameObject with a text under
// the kit canvas and removed when its time is up. A host lists KitNotices.Shown.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public enum KitNoticeKind { TopLeft, CentreBanner }

    public sealed class KitNotice
    {
        public string Text { get; }
        public KitNoticeKind Kind { get; }
        /// <summary>A later notice with the same non-empty key replaces this one.</summary>
        public string Key { get; }
        /// <summary>Seconds on screen; 0 means the kit's default for the kind.</summary>
        public int Seconds { get; }
        public Sprite Icon { get; }
        public bool Log { get; }
        public bool Sticky { get; }
        public bool Sound { get; }

        public KitNotice(string text, KitNoticeKind kind, string key = "", int seconds = 0, Sprite icon = null, bool log = true, bool sticky = false, bool sound = true)
        { Text = text ?? ""; Kind = kind; Key = key ?? ""; Seconds = seconds; Icon = icon; Log = log; Sticky = sticky; Sound = sound; }
    }

    public static class KitNotices
    {
        private sealed class Entry { internal KitNotice Notice; internal string Owner; internal GameObject Object; internal float Until; }
        private static readonly List<Entry> shown = new List<Entry>();

        /// <summary>Host: the notices on screen now, oldest first, with their owner's product id.</summary>
        public static IReadOnlyList<(string Owner, KitNotice Notice)> Shown => shown.Where(s => s.Object != null).Select(s => (s.Owner, s.Notice)).ToList();

        /// <summary>Shows notice for an active owner while the kit is active.</summary>
        public static void Show(ProductRegistration owner, KitNotice notice)
        {
            if (owner == null || !owner.IsActive || notice == null || !CrucibleUiPlugin.Active || KitCanvas.Front == null) return;
            if (notice.Key.Length != 0)
                foreach (Entry old in shown.Where(s => s.Notice.Key == notice.Key && s.Owner == owner.Guid).ToList()) Remove(old);
            var go = new GameObject("KitNotice " + notice.Kind, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(KitCanvas.Front, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.text = notice.Text;
            text.font = KitCanvas.Font;
            text.alignment = notice.Kind == KitNoticeKind.CentreBanner ? TextAlignmentOptions.Center : TextAlignmentOptions.TopLeft;
            float seconds = notice.Seconds > 0 ? notice.Seconds : notice.Kind == KitNoticeKind.CentreBanner ? 5f : 4f;
            shown.Add(new Entry { Notice = notice, Owner = owner.Guid, Object = go, Until = notice.Sticky ? float.MaxValue : Time.unscaledTime + seconds });
            if (notice.Log) Plugin.Log?.LogInfo("[" + owner.Metadata.Name + "] " + notice.Text);
        }

        /// <summary>Removes notices whose time is up, and those of owners no longer registered.</summary>
        internal static void Expire()
        {
            foreach (Entry s in shown.Where(s => s.Until <= Time.unscaledTime || !Registered(s.Owner)).ToList()) Remove(s);
        }

        private static bool Registered(string owner) => Plugin.Services.Find(owner) != null;

        private static void Remove(Entry s)
        {
            shown.Remove(s);
            if (s.Object != null) Object.Destroy(s.Object);
        }
    }
}
