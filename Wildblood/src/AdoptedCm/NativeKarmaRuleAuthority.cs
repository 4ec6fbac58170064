/*
 * Registers a "karma and enforcers" rules section with the native rule authority, supplying a
 * parser, the karma manager's commit callback and default text. Prepare loads the section's YAML
 * and keeps only the karma, Global, enforcer and biome-named scopes, renaming any enforcer alias
 * to "Enforcer". It rewrites every nested "modifiers" value through the modifier rule authority.
 * It then hands the result to the karma manager's parser. Any failure throws InvalidDataException,
 * so nothing reaches the commit callback.
 */
using System;
using System.IO;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Rules;
using YamlDotNet.RepresentationModel;

namespace ZalraRia.Wildblood.AdoptedCm;

internal static class NativeKarmaRuleAuthority
{
    internal static IDisposable Register(NativeRuleAuthority authority)
    {
        return authority.RegisterSection(
            "karma and enforcers",
            Prepare,
            CreatureKarmaManager.CommitParsedConfiguration,
            DefaultSection());
    }

    /// <summary>
    /// Key matching is case-insensitive, so "enforcers" and "ENFORCER" in one file both become
    /// "Enforcer" and trip the duplicate check below.
    /// </summary>
    internal static CreatureKarmaManager.ParsedConfiguration Prepare(string text)
    {
        var stream = new YamlStream();
        stream.Load(new StringReader(text));
        if (stream.Documents.Count != 1 ||
            stream.Documents[0].RootNode is not YamlMappingNode root)
        {
            throw new InvalidDataException("One rule mapping is required.");
        }

        CreatureYaml.ValidateUniqueMappingKeys(root, "Wildblood rules", "root");
        var projected = new YamlMappingNode();
        foreach (var pair in root.Children)
        {
            // Non-scalar keys cannot name a scope and are skipped.
            if (pair.Key is not YamlScalarNode key)
            {
                continue;
            }

            bool enforcer = Is(pair.Key, "enforcers") ||
                            Is(pair.Key, "Enforcer");
            // Anything else, including "modifier power", is left out of the projection; that key
            // is read separately below.
            if (!enforcer && !Is(pair.Key, "karma") && !Is(pair.Key, "Global") &&
                !CreatureKarmaManager.TryResolveBiomeName(key.Value ?? "",
                    out _))
            {
                continue;
            }

            YamlScalarNode projectedKey = enforcer
                ? new YamlScalarNode("Enforcer")
                : key;
            if (Find(
                    projected,
                    projectedKey.Value ?? "") != null)
            {
                throw new InvalidDataException(
                    "Duplicate pressure scope after Enforcer alias resolution.");
            }

            projected.Add(projectedKey, Project(pair.Value));
        }

        // Modifiers from "modifier power" are copied only when the Enforcer scope has no
        // "modifiers" key of its own, so an explicit list in the scope wins.
        if (Find(root, "modifier power") is YamlMappingNode modifierPower &&
            Find(modifierPower, "Enforcer") is { } ruleEnforcerModifiers)
        {
            var enforcerSection = Find(projected, "Enforcer") as YamlMappingNode;
            if (enforcerSection == null)
            {
                enforcerSection = new YamlMappingNode();
                projected.Add("Enforcer", enforcerSection);
            }

            if (Find(enforcerSection, "modifiers") == null)
            {
                enforcerSection.Add(
                    "modifiers",
                    NativeModifierRuleAuthority.ModifierNames(
                        ruleEnforcerModifiers));
            }
        }

        // The projection keeps the file's own nodes, so the parser names the file's lines.
        if (!CreatureKarmaManager.TryParseYaml(projected,
                "Wildblood rules",
                out var parsed))
        {
            throw new InvalidDataException(
                "Invalid Karma or Enforcer rules; previous settings retained.");
        }

        return parsed;
    }

    /// <summary>
    /// The replacement needs a newline before "Enforcer:", so a heading on the very first line of
    /// the default text keeps its name.
    /// </summary>
    internal static string DefaultSection()
    {
        return CreatureKarmaManager.BuildDefaultYaml().Replace(
            "\nEnforcer:\n",
            "\nenforcers:\n");
    }

    /// <summary>
    /// Rebuilds mappings and sequences recursively while reusing the original key and scalar nodes;
    /// a "modifiers" key at any depth gets its value from ModifierNames instead.
    /// </summary>
    static YamlNode Project(YamlNode node)
    {
        if (node is YamlMappingNode mapping)
        {
            var projected = new YamlMappingNode();
            foreach (var pair in mapping.Children)
            {
                projected.Add(pair.Key, Is(pair.Key, "modifiers")
                    ? NativeModifierRuleAuthority.ModifierNames(pair.Value)
                    : Project(pair.Value));
            }

            return projected;
        }

        if (node is YamlSequenceNode sequence)
        {
            return new YamlSequenceNode(sequence.Children.Select(Project));
        }

        return node;
    }

    /// <summary>
    /// Returns false for any non-scalar node, and the comparison ignores case.
    /// </summary>
    static bool Is(YamlNode node, string name) =>
        node is YamlScalarNode scalar &&
        string.Equals(scalar.Value, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the value of the first matching key, or null when none match.
    /// </summary>
    static YamlNode? Find(
        YamlMappingNode root,
        string name) =>
        root.Children
            .Where(row => Is(row.Key, name))
            .Select(row => row.Value)
            .FirstOrDefault();
}
