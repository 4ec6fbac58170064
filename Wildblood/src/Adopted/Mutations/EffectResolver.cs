using System;
using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Util;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Finds the game prefab an effect or sound name in the rules stands for. A name the game does
    /// not have falls back to the first effect whose name holds one of the keywords; what is found
    /// is kept, and a label that finds nothing is reported once.
    /// </summary>
    public static class EffectResolver
    {
        private static readonly Dictionary<string, GameObject> Found = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly HashSet<string> Missing = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>A visual effect: the named prefab, else one whose name starts vfx_ or fx_.</summary>
        public static GameObject Resolve(string name, string[] keywords, string label) =>
            Find(name, keywords, label, "vfx_", "fx_");

        /// <summary>A sound: the named prefab, else one whose name starts sfx_.</summary>
        public static GameObject ResolveSound(string name, string[] keywords, string label) =>
            Find(name, keywords, label, "sfx_", "sfx_");

        private static GameObject Find(string name, string[] keywords, string label, string kind, string other)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            string key = kind + "|" + (name ?? "") + "|" + label;
            // A cached prefab destroyed since reads as null and is looked up again.
            if (Found.TryGetValue(key, out GameObject known) && known != null) return known;
            GameObject prefab = string.IsNullOrEmpty(name) ? null : scene.GetPrefab(name);
            if (prefab == null) prefab = ByKeyword(scene.m_prefabs, keywords, kind, other) ?? ByKeyword(scene.m_nonNetViewPrefabs, keywords, kind, other);
            if (prefab != null) Found[key] = prefab;
            else if (Missing.Add(key)) Log.Warn($"{label}: no effect named '{name}' or like it; shown without it.");
            return prefab;
        }

        private static GameObject ByKeyword(List<GameObject> prefabs, string[] keywords, string kind, string other)
        {
            if (prefabs == null || keywords == null) return null;
            // Keywords are tried in their order, so the first keyword wins over later ones.
            foreach (string word in keywords)
                foreach (GameObject prefab in prefabs)
                    if (prefab != null && (prefab.name.StartsWith(kind, StringComparison.OrdinalIgnoreCase) || prefab.name.StartsWith(other, StringComparison.OrdinalIgnoreCase))
                        && prefab.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                        return prefab;
            return null;
        }
    }
}
