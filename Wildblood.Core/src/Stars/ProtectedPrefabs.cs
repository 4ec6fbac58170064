using System;

using ZalraRia.Wildblood.Config;

namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// Matching for the list of prefabs the mod never samples, so a creature nominated there spawns exactly as its
/// prefab defines it.
/// </summary>
public static class ProtectedPrefabs
{
    private const string CloneSuffix = "(Clone)";

    /// <summary>
    /// The trimmed name with a trailing clone suffix removed, so a name matches whether or not it carries one.
    /// </summary>
    public static string PrefabName(string name)
    {
        // Null reads as empty. "Boar(Clone) " becomes "Boar". The suffix check is case-sensitive,
        // and only one suffix is removed.
        string trimmed = (name ?? "").Trim();
        return trimmed.EndsWith(CloneSuffix, StringComparison.Ordinal)
            ? trimmed.Substring(0, trimmed.Length - CloneSuffix.Length).TrimEnd()
            : trimmed;
    }

    public static bool Contains(string list, string prefabName)
    {
        string name = PrefabName(prefabName);
        // A blank name never matches.
        if (name.Length == 0)
        {
            return false;
        }

        foreach (string entry in NameList.Parse(list))
        {
            // List entries compare case-insensitively.
            if (string.Equals(entry, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether a spawn may go ahead: a protected prefab only when it carries no stars and no traits.
    /// </summary>
    public static bool AllowsSpawn(bool isProtected, int stars, int traitWords)
    {
        // An unprotected prefab is always allowed.
        return !isProtected || (stars <= 0 && traitWords <= 0);
    }
}
