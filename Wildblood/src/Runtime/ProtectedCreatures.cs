/*
 * Decides whether a creature's prefab name is in the configured protected list, re-reading the
 * setting at most once per frame. The GameObject and ZDO overloads both reduce to a prefab name
 * check. SaddleCreatures separately detects creatures that take a saddle.
 */
using System.Collections.Generic;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Stars;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime
{
    internal static class ProtectedCreatures
    {
        /// <summary>
        /// Starts at -1 so the first call always reads the setting.
        /// </summary>
        private static int frame = -1;
        private static string list = "";

        private static string List()
        {
            int now = Time.frameCount;
            if (now != frame)
            {
                frame = now;
                // Falls back to the setting's default when settings are not bound, for example
                // before Awake or after Shutdown.
                list = Plugin.Settings != null
                    ? Plugin.Settings.Get(WildbloodSettings.General.ProtectedPrefabs)
                    : WildbloodSettings.General.ProtectedPrefabs.Default;
            }
            return list;
        }

        internal static bool IsProtected(string prefabName)
            => ProtectedPrefabs.Contains(List(), prefabName);

        internal static bool IsProtected(GameObject? gameObject)
            => gameObject != null && IsProtected(Utils.GetPrefabName(gameObject));

        internal static bool IsProtected(ZDO? zdo)
        {
            // A null ZDO yields prefab 0, which, like a missing scene, counts as not protected.
            int prefab = zdo?.GetPrefab() ?? 0;
            if (prefab == 0 || ZNetScene.instance == null) return false;
            // The ZDO carries only a prefab hash, so the scene resolves it to the prefab whose
            // name is checked.
            var prefabObject = ZNetScene.instance.GetPrefab(prefab);
            return prefabObject != null && IsProtected(prefabObject.name);
        }
    }

    /// <summary>Creatures that can be saddled.</summary>
    internal static class SaddleCreatures
    {
        internal static bool IsSaddleable(Character character)
        {
            var tameable = character.GetComponent<Tameable>();
            // A Tameable with a saddle item configured is enough on its own.
            if (tameable != null && tameable.m_saddleItem != null) return true;
            // Components are matched by type name, so any class named Saddle in any namespace
            // counts.
            foreach (var component in character.GetComponents<Component>())
                if (component != null && component.GetType().Name == "Saddle") return true;
            return false;
        }
    }
}
