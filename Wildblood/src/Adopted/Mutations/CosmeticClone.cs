using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Local copies of effect prefabs: seen on this peer only, never networked. A prefab with a
    /// network view is not copied, since its copy would become a world object.
    /// </summary>
    public static class CosmeticClone
    {
        /// <summary>How long a copy that is not kept lives.</summary>
        private const float Life = 5f;

        /// <summary>
        /// Copies the effect at a point, under the parent when one is given. A kept copy lives until it
        /// or its parent is destroyed; any other is removed after a few seconds.
        /// </summary>
        public static GameObject Spawn(GameObject source, Transform parent, Vector3 at, bool keep)
        {
            if (source == null || source.GetComponent<ZNetView>() != null) return null;
            GameObject copy = Object.Instantiate(source, at, Quaternion.identity);
            if (parent != null) copy.transform.SetParent(parent, true);
            if (!keep) Object.Destroy(copy, Life);
            return copy;
        }

        /// <summary>Plays a sound prefab once at a point.</summary>
        public static void Sound(GameObject source, Vector3 at) => Spawn(source, null, at, false);
    }
}
