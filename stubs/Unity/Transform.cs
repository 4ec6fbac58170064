// Stand-in for UnityEngine.Transform and RectTransform: parent/children hierarchy, local and world
// position/rotation/scale (TRS math), Find by path, sibling order; RectTransform holds its layout values.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Transforms form a tree through parentTransform and children. World position, rotation and
    /// scale are derived on demand by walking up that chain, so nothing is cached. RectTransform
    /// adds anchor and size values, and its rect reads the parent's rect recursively.
    /// </summary>
    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.RemoveAll(c => ReferenceEquals(c, this));
            parentTransform.children.Add(this);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 position = this.position; Quaternion rotation = this.rotation;
            parentTransform?.children.RemoveAll(c => ReferenceEquals(c, this));
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Keeping the world pose restores position and rotation only. Unity's SetParent with
            // worldPositionStays also adjusts localScale to keep the world scale, which this
            // leaves unchanged.
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
            if (!wasActive && gameObject.activeInHierarchy) gameObject.WakeComponents();
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }

        /// <summary>The descendant at a path of child names ("a/b/c"), or null.</summary>
        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        /// <summary>This transform and all descendants, depth first.</summary>
        internal IEnumerable<Transform> Tree()
        {
            yield return this;
            foreach (Transform child in children.ToList())
                foreach (Transform t in child.Tree()) yield return t;
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        private Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>Hands hierarchy and pose to a replacement transform (AddComponent&lt;RectTransform&gt;).</summary>
        internal void CopyTo(Transform other)
        {
            other.localPosition = localPosition; other.localRotation = localRotation; other.localScale = localScale;
            other.parentTransform = parentTransform; other.children = children;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = other;
            foreach (Transform child in children) child.parentTransform = other;
            children = new();
            parentTransform = null;
            destroyed = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

        /// <summary>The size: sizeDelta plus the parent's size share between the anchors.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The four corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }
}
