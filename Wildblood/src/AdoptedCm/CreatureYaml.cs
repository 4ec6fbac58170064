/*
 * Turns YAML text into lists of level definitions and into modifier maps. A private Failure
 * exception is thrown at any depth of the readers and caught at the Try entry points, which log
 * one warning through Report and hand back empty results. Text is loaded as a single mapping, and
 * its keys are first checked for duplicates, ignoring case. Each root entry then becomes a row
 * through ReadRow, which may recurse once into biome blocks and uses ReadModifiers and ReadTuple
 * for modifier tuples. Number, Numbers, Parse and Scalar are the leaf checks, and they name the
 * node's line. ValidateDefinitions is a separate pass over the finished list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// Reads the adopted level and modifier YAML. The Try methods log one diagnostic naming the
    /// source and line and return false; their callers turn that into their own error.
    /// </summary>
    internal static class CreatureYaml
    {
        /// <summary>Which block a modifier map comes from; both read the same tuples.</summary>
        internal enum ModifierYamlContext
        {
            Level,
            Karma
        }

        private sealed class Failure : Exception
        {
            internal Failure(YamlNode node, string message)
                : base((node != null ? "line " + node.Start.Line + ": " : "") + message)
            {
            }
        }

        /// <summary>
        /// Keys compare case-insensitively, as every reader of these files looks them up; nested
        /// mappings and lists are checked too.
        /// </summary>
        internal static void ValidateUniqueMappingKeys(YamlMappingNode node, string source, string path)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<YamlNode, YamlNode> pair in node.Children)
            {
                // A key that is not a scalar reads as an empty string, so two such keys in one
                // mapping are reported as a duplicate. "Level" and "level" also collide.
                string key = (pair.Key as YamlScalarNode)?.Value ?? "";
                if (!seen.Add(key))
                {
                    throw new InvalidDataException(
                        source + ": line " + pair.Key.Start.Line + ": duplicate key '" + key + "' in " + path + ".");
                }
                // The path grows at each level, for example "root.Boar.modifiers", and list items
                // add "[]", so the message points at where the duplicate is.
                ValidateNested(pair.Value, source, path + "." + key);
            }
        }

        private static void ValidateNested(YamlNode node, string source, string path)
        {
            if (node is YamlMappingNode mapping) ValidateUniqueMappingKeys(mapping, source, path);
            else if (node is YamlSequenceNode sequence)
                foreach (YamlNode child in sequence.Children) ValidateNested(child, source, path + "[]");
        }

        /// <summary>
        /// Each root key is a target whose row holds level fields and nested biome blocks. Empty
        /// text reads as no definitions.
        /// </summary>
        internal static bool TryReadLevelDefinitions(string text, string source, out List<LevelDefinition> definitions)
        {
            definitions = new List<LevelDefinition>();
            try
            {
                var stream = new YamlStream();
                // Null text loads as empty text, which gives zero documents and so returns true
                // with no definitions.
                stream.Load(new StringReader(text ?? ""));
                if (stream.Documents.Count == 0) return true;
                if (stream.Documents.Count != 1 || !(stream.Documents[0].RootNode is YamlMappingNode root))
                    throw new Failure(null, "one mapping document is required.");
                // The mapping overload catches and logs its own failures, including duplicate
                // keys, so nothing it raises reaches the catch below.
                return TryReadLevelDefinitions(root, source, out definitions);
            }
            catch (Exception exception) when (exception is Failure || exception is YamlException)
            {
                Report(source, exception.Message);
                definitions = new List<LevelDefinition>();
                return false;
            }
        }

        /// <summary>
        /// The same from a mapping already read, so the lines named are those of the file it was
        /// read from.
        /// </summary>
        internal static bool TryReadLevelDefinitions(YamlMappingNode root, string source, out List<LevelDefinition> definitions)
        {
            definitions = new List<LevelDefinition>();
            try
            {
                ValidateUniqueMappingKeys(root, source, "root");
                foreach (KeyValuePair<YamlNode, YamlNode> pair in root.Children)
                {
                    // Scalar trims the target name and raises Failure for an empty key.
                    string target = Scalar(pair.Key, "target");
                    if (!(pair.Value is YamlMappingNode row)) throw new Failure(pair.Value, target + " must be a mapping.");
                    // The key's line is stored in the definition so that ValidateDefinitions can
                    // later name it.
                    ReadRow(target, null, row, pair.Key.Start.Line, source, definitions);
                }
                return true;
            }
            catch (Exception exception) when (exception is Failure || exception is YamlException || exception is InvalidDataException)
            {
                Report(source, exception.Message);
                definitions = new List<LevelDefinition>();
                return false;
            }
        }

        private static void ReadRow(string target, Heightmap.Biome? biome, YamlMappingNode row, long line,
            string source, List<LevelDefinition> definitions)
        {
            var definition = new LevelDefinition(target, biome, line);
            // The row goes in before its nested biome blocks, so those override it.
            definitions.Add(definition);
            foreach (KeyValuePair<YamlNode, YamlNode> pair in row.Children)
            {
                string field = Scalar(pair.Key, "level field");
                // Field names are matched lower-cased, so "HealthPerLevel" and "healthperlevel"
                // both hit the same case. This agrees with the case-insensitive duplicate check.
                switch (field.ToLowerInvariant())
                {
                    // Level accepts any number of weights (count 0). DistanceScaling must have
                    // exactly 4 numbers and ModifierDistanceScaling exactly 3, or a Failure is
                    // raised.
                    case "level": definition.Level = Numbers(pair.Value, field, 0); break;
                    case "damage": definition.Damage = Number(pair.Value, field); break;
                    case "damageperlevel": definition.DamagePerLevel = Number(pair.Value, field); break;
                    case "health": definition.Health = Number(pair.Value, field); break;
                    case "healthperlevel": definition.HealthPerLevel = Number(pair.Value, field); break;
                    case "scaleperlevel": definition.ScalePerLevel = Number(pair.Value, field); break;
                    case "distancescaling": definition.DistanceScaling = Numbers(pair.Value, field, 4); break;
                    case "modifierdistancescaling": definition.ModifierDistanceScaling = Numbers(pair.Value, field, 3); break;
                    case "modifiers":
                        // [] gives an empty map with cleared set to true. A missing or blank value
                        // gives an empty map with cleared false, which the next lines turn into
                        // null.
                        definition.Modifiers = ReadModifiers(pair.Value, target, out bool cleared);
                        definition.ModifiersCleared = cleared;
                        // An empty {} inherits, like an omitted key.
                        if (!cleared && definition.Modifiers.Count == 0) definition.Modifiers = null;
                        break;
                    default:
                        // Only a target's own row may nest biome blocks, one level deep.
                        if (biome == null && pair.Value is YamlMappingNode nested &&
                            CreatureKarmaManager.TryResolveBiomeName(field, out Heightmap.Biome nestedBiome))
                        {
                            // The recursive call passes a non-null biome, so a biome block inside
                            // a biome block falls through to the unknown-field error. For example,
                            // target Boar with a Meadows block yields the list [Boar,
                            // Boar/Meadows].
                            ReadRow(target, nestedBiome, nested, pair.Key.Start.Line, source, definitions);
                            break;
                        }
                        // Reached for any name that is not a known field, or that is a biome name
                        // whose value is not a mapping, or that is nested too deep.
                        throw new Failure(pair.Key, "unknown field '" + field + "' in " + target + ".");
                }
            }
        }

        /// <summary>
        /// Checks what the parser cannot: level weights that allow some level, and no negative
        /// numbers. Logs the first problem.
        /// </summary>
        internal static bool ValidateDefinitions(List<LevelDefinition> definitions, string source)
        {
            foreach (LevelDefinition definition in definitions)
            {
                string problem = null;
                // Only the first failing check per definition is reported, and the loop stops at
                // the first bad definition. For example, Level [0, 0] sums to 0 and fails, while
                // [0, 1] passes.
                if (string.IsNullOrWhiteSpace(definition.Target)) problem = "a target needs a name";
                else if (definition.Level != null && (definition.Level.Any(weight => weight < 0f) || definition.Level.Sum() <= 0f))
                    problem = "level needs at least one weight above 0 and none below";
                else if (new[] { definition.Damage, definition.DamagePerLevel, definition.Health, definition.HealthPerLevel, definition.ScalePerLevel }
                    .Any(value => value < 0f))
                    problem = "damage, health and their per-level values cannot be negative";
                else if ((definition.DistanceScaling ?? new List<float>()).Concat(definition.ModifierDistanceScaling ?? new List<float>()).Any(value => value < 0f))
                    problem = "distance scaling values cannot be negative";
                if (problem != null)
                {
                    Report(source, "line " + definition.Line + ": " + definition.Target + ": " + problem + ".");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A mapping of modifier tuples; [] clears what the block would inherit and sets cleared;
        /// an empty value or {} gives an empty map that inherits.
        /// </summary>
        internal static bool TryReadModifierBlock(YamlNode node, string source, string scope, ModifierYamlContext context,
            out Dictionary<string, ModifierDefinition> modifiers, out bool cleared)
        {
            try
            {
                // Every error raised while reading takes the form of a Failure, so catching only
                // that type is enough.
                modifiers = ReadModifiers(node, scope, out cleared);
                return true;
            }
            catch (Failure failure)
            {
                Report(source, (context == ModifierYamlContext.Karma ? "Karma " : "") + failure.Message);
                // The replacement map uses the same case-insensitive comparer as a map that was
                // read successfully.
                modifiers = new Dictionary<string, ModifierDefinition>(StringComparer.OrdinalIgnoreCase);
                cleared = false;
                return false;
            }
        }

        private static Dictionary<string, ModifierDefinition> ReadModifiers(YamlNode node, string scope, out bool cleared)
        {
            var modifiers = new Dictionary<string, ModifierDefinition>(StringComparer.OrdinalIgnoreCase);
            cleared = false;
            // A null node, or a blank scalar such as "modifiers:" with nothing after it, returns
            // an empty map that inherits rather than clears.
            if (node == null || node is YamlScalarNode blank && string.IsNullOrWhiteSpace(blank.Value)) return modifiers;
            // A non-empty list is not treated as clearing: it falls through to the mapping check
            // below and fails there.
            if (node is YamlSequenceNode list && list.Children.Count == 0)
            {
                cleared = true;
                return modifiers;
            }
            if (!(node is YamlMappingNode mapping))
                throw new Failure(node, scope + " modifiers must be a mapping of tuples, [] or {}.");
            foreach (KeyValuePair<YamlNode, YamlNode> pair in mapping.Children)
            {
                string name = Scalar(pair.Key, "modifier name");
                // The duplicate check below runs on the returned key, not on the written name, so
                // two names that resolve to the same key are rejected.
                if (!CreatureModifierManager.TryGetModifierKey(name, out string key, out string[] parameters))
                    throw new Failure(pair.Key, "unknown modifier '" + name + "' in " + scope + ".");
                if (modifiers.ContainsKey(key)) throw new Failure(pair.Key, "duplicate modifier '" + key + "' in " + scope + ".");
                modifiers[key] = ReadTuple(pair.Value, key, parameters);
            }
            return modifiers;
        }

        /// <summary>
        /// "chance%, p1, p2" as one scalar, or the same as a list. Trailing values may be left
        /// out; a parameter named with a leading @ is text, all others are numbers.
        /// </summary>
        private static ModifierDefinition ReadTuple(YamlNode node, string key, string[] parameters)
        {
            List<string> tokens;
            if (node is YamlScalarNode scalar && !string.IsNullOrWhiteSpace(scalar.Value))
                tokens = scalar.Value.Split(',').Select(token => token.Trim()).ToList();
            else if (node is YamlSequenceNode sequence && sequence.Children.Count > 0)
                tokens = sequence.Children.Select(child => (child as YamlScalarNode)?.Value?.Trim() ?? "").ToList();
            else throw new Failure(node, key + " needs a chance% and its values.");
            // An empty token, as in "25, , 3", fails. Values may be left out only at the end, by
            // not writing them.
            if (tokens.Any(token => token.Length == 0)) throw new Failure(node, key + " may omit only trailing values.");
            // The count of values, tokens.Count minus 1, may not exceed the parameters. With two
            // parameters, "25, 1, 2, 3" has three values and fails, while "25, 1" is accepted.
            if (tokens.Count - 1 > parameters.Length)
                throw new Failure(node, key + " takes chance% and " + parameters.Length + " values.");
            var definition = new ModifierDefinition { Chance = Parse(tokens[0], node, key + " chance") };
            if (definition.Chance < 0f) throw new Failure(node, key + " chance cannot be negative.");
            for (int i = 1; i < tokens.Count; i++)
            {
                // Numeric parameters are parsed here only to check them. The raw token is stored
                // either way, so whoever reads Values has to parse it again.
                if (!parameters[i - 1].StartsWith("@", StringComparison.Ordinal))
                    Parse(tokens[i], node, key + " " + parameters[i - 1]);
                definition.Values.Add(tokens[i]);
            }
            return definition;
        }

        private static float Number(YamlNode node, string field)
        {
            if (!(node is YamlScalarNode scalar)) throw new Failure(node, field + " must be a number.");
            return Parse(scalar.Value, node, field);
        }

        /// <summary>A list of numbers; a count of 0 accepts any length.</summary>
        private static List<float> Numbers(YamlNode node, string field, int count)
        {
            if (!(node is YamlSequenceNode sequence)) throw new Failure(node, field + " must be a list of numbers.");
            // Each item goes through Number, so a nested list or mapping inside the list raises
            // Failure.
            List<float> values = sequence.Children.Select(child => Number(child, field)).ToList();
            if (count > 0 && values.Count != count) throw new Failure(node, field + " needs " + count + " numbers.");
            return values;
        }

        private static float Parse(string text, YamlNode node, string label)
        {
            // Parsing uses the invariant culture, so "1.5" and "1e3" are read but "1,5" is not.
            // "NaN" and "Infinity" do parse, and are then rejected here.
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
                float.IsNaN(value) || float.IsInfinity(value))
                throw new Failure(node, label + " must be a number, not '" + text + "'.");
            return value;
        }

        private static string Scalar(YamlNode node, string label)
        {
            if (!(node is YamlScalarNode scalar) || string.IsNullOrWhiteSpace(scalar.Value))
                throw new Failure(node, label + " needs a non-empty scalar.");
            return scalar.Value.Trim();
        }

        private static void Report(string source, string message)
        {
            // If NativeLogger is null, the message is silently dropped, yet the Try method still
            // returns false.
            Runtime.Plugin.NativeLogger?.LogWarning(source + ": " + message);
        }
    }
}
