using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Runtime;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// <c>wildblood reference</c>: writes the names a rules file can use, read from the loaded world:
/// every creature prefab, then the mutations, modifiers and Aspects.
/// </summary>
public static class ReferenceCommand
{
    /// <summary>
    /// The file's path, next to the rules file, and the number of creatures in it; null when it
    /// could not be written.
    /// </summary>
    public static string Export(out int count)
    {
        count = 0;
        string path = Path.Combine(Paths.ConfigPath, "Cyribex", "wildblood", "reference.txt");
        var creatures = ZNetScene.instance.m_prefabs
            .Where(prefab => prefab != null && prefab.GetComponent<Character>() is Character c && !(c is Player))
            .OrderBy(prefab => prefab.name, StringComparer.OrdinalIgnoreCase).ToList();
        var text = new StringBuilder("# Wildblood reference: prefab, name, boss, base health, barred mutations\n\n[creatures]\n");
        foreach (var prefab in creatures)
        {
            Character creature = prefab.GetComponent<Character>();
            string name = global::Localization.instance != null ? global::Localization.instance.Localize(creature.m_name) : creature.m_name;
            text.Append(prefab.name).Append('\t').Append(name).Append('\t').Append(creature.IsBoss() ? "boss" : "-").Append('\t')
                .Append(creature.m_health.ToString("0.#", CultureInfo.InvariantCulture)).Append('\t')
                .Append(string.Join(",", Wildblood.Traits.Mutations.Of(MutationBars.Of(creature)).Select(Wildblood.Traits.Mutations.Id))).Append('\n');
        }
        text.Append("\n[mutations]\n").Append(string.Join("\n", MutationCatalog.InOrder.Select(Wildblood.Traits.Mutations.Id))).Append('\n');
        text.Append("\n[modifiers]\n").Append(string.Join("\n", CreatureModifierManager.GetKnownModifierKeys())).Append('\n');
        text.Append("\n[aspects]\n").Append(string.Join("\n", AspectCatalog.InOrder.Select(AspectCatalog.Key))).Append('\n');
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Plugin.NativeLogger?.LogWarning("Wildblood reference: " + ex.GetType().Name);
            return null;
        }
        count = creatures.Count;
        return path;
    }
}
