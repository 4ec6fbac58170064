/*
 * Turns the "modifier power", "groups", "biomes" and "creatures" sections of rules.yml into a
 * Snapshot of level definitions plus Enforcer modifiers, and registers that parser with a
 * NativeRuleAuthority. Prepare seeds the result from the pinned level-override and Karma defaults,
 * then appends what the file adds; group names later hand their prefab lists to the definitions
 * that target them. Parsing is all-or-nothing: structural errors throw InvalidDataException,
 * mostly prefixed with the offending node's line. BuildDefaultSectionYaml renders the defaults
 * back into the same "modifier power" shape, and the Lease returned by Register removes the
 * section again, with NativeModifierRules invalidated both on registration and on release.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Rules;
using YamlDotNet.RepresentationModel;

namespace ZalraRia.Wildblood.AdoptedCm {
    internal static class NativeModifierRuleAuthority {
        /// <summary>
        /// Registers Prepare as the parser and NativeModifierRules.Commit as the consumer of the
        /// section, with the rendered defaults as its default text; disposing the returned lease
        /// undoes the registration.
        /// </summary>
        internal static IDisposable Register(
            NativeRuleAuthority authority
        ) {
            IDisposable section = authority.RegisterSection<Snapshot>(
                "modifier power",
                Prepare,
                NativeModifierRules.Commit,
                BuildDefaultSectionYaml()
            );
            // Runs after RegisterSection returns, so the section already exists when
            // NativeModifierRules is invalidated; the lease repeats the call after removal.
            NativeModifierRules.Invalidate();
            return new Lease(section);
        }

        /// <summary>
        /// Builds the list in a fixed order: pinned defaults, then Global and Boss rows from
        /// modifier power in file order, group rows, biomes and creatures. Enforcer is kept apart:
        /// it starts as a clone of the Karma defaults and each Enforcer block is overlaid on it.
        /// Any structural error throws instead of returning a partial snapshot.
        /// </summary>
        internal static Snapshot Prepare(string fullText) {
            YamlMappingNode root = Mapping(fullText, "rules.yml");
            List<LevelDefinition> definitions = new List<LevelDefinition>(
                ParseSource(
                    NativeModifierDefaults.BuildDefaultLevelOverrideYaml(),
                    "pinned CM defaults"
                )
            );
            Dictionary<string, ModifierDefinition> enforcer = ReadEnforcer(
                DefaultEnforcerNode(), "pinned CM Enforcer defaults", out bool ignored
            );
            // Stays true once any Enforcer block asks for replacement, even if a later block only
            // overlays, so the snapshot still reports that the defaults were dropped.
            bool cleared = false;
            YamlNode power = Child(root, "modifier power");
            if (power != null) {
                YamlMappingNode scopes = power as YamlMappingNode
                    ?? throw Error(power, "modifier power must be a mapping.");
                foreach (KeyValuePair<YamlNode, YamlNode> scope in scopes.Children) {
                    string name = Scalar(scope.Key, "modifier power scope");
                    // Scope names match ignoring case, so "boss" is accepted, and the original key
                    // node, with its own spelling, is what reaches ParseTarget.
                    if (!new[] { "Global", "Boss", "Enforcer" }.Contains(
                            name, StringComparer.OrdinalIgnoreCase
                        )
                    ) {
                        throw Error(
                            scope.Key,
                            "modifier power supports Global, Boss and Enforcer."
                        );
                    }
                    if (name.Equals(
                            "Enforcer", StringComparison.OrdinalIgnoreCase
                        )
                    ) {
                        Dictionary<string, ModifierDefinition> update =
                            ReadEnforcer(
                                ModifierNames(scope.Value),
                                "modifier power.Enforcer",
                                out bool replace
                            );
                        // A replacing block empties the defaults before the overlay, so only its
                        // own modifiers remain; otherwise entries with matching names are merged
                        // in place and new names are added as clones.
                        if (replace) {
                            enforcer.Clear();
                            cleared = true;
                        }
                        Overlay(enforcer, update);
                        continue;
                    }
                    // Global and Boss are reshaped into the same row form as a biome or creature
                    // block, holding only a modifiers key, so the level parser sees the scope key
                    // where a target name would sit.
                    YamlMappingNode row = new YamlMappingNode {
                        { "modifiers", ModifierNames(scope.Value) }
                    };
                    definitions.AddRange(
                        ParseTarget(
                            scope.Key,
                            row,
                            "modifier power." + name
                        )
                    );
                }
            }

            // Group names compare ignoring case here, so Add throws ArgumentException when two
            // groups differ only in case.
            Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>(
                StringComparer.OrdinalIgnoreCase
            );
            YamlNode groupNode = Child(root, "groups");
            if (groupNode != null) {
                YamlMappingNode map = groupNode as YamlMappingNode
                    ?? throw Error(groupNode, "groups must be a named mapping.");
                foreach (KeyValuePair<YamlNode, YamlNode> entry in map.Children) {
                    string name = Scalar(entry.Key, "group name");
                    YamlMappingNode mapped = entry.Value as YamlMappingNode;
                    // A group is either a bare list, e.g. Pack: [WolfA, WolfB], or a mapping with
                    // a prefabs list beside level fields; only the mapping form can also produce
                    // definitions.
                    YamlSequenceNode values = entry.Value as YamlSequenceNode
                        ?? (mapped == null
                            ? null
                            : Child(mapped, "prefabs") as YamlSequenceNode);
                    if (values == null) {
                        throw Error(entry.Value, "a modifier group needs a prefabs list.");
                    }
                    // Every prefab entry must be a non-empty scalar; a nested list or mapping
                    // throws with the label only, without a line number.
                    List<string> prefabs = values.Children.Select(
                        member => Scalar(member, "group prefab")
                    ).ToList();
                    if (prefabs.Count == 0) {
                        throw Error(values, "a modifier group needs at least one prefab.");
                    }
                    groups.Add(name, prefabs);
                    if (mapped != null) {
                        // Project drops prefabs and every other non-level key, so a group holding
                        // only prefabs yields an empty row and ParseTarget returns no definitions
                        // for it.
                        definitions.AddRange(
                            ParseTarget(entry.Key, Project(mapped), "groups." + name)
                        );
                    }
                }
            }

            ReadScopes(root, "biomes", definitions);
            ReadScopes(root, "creatures", definitions);
            // Runs after every source is collected, so a default, scope, biome or creature
            // definition whose target equals a group name, ignoring case, receives that group's
            // prefabs; all such definitions share the same List instance.
            foreach (LevelDefinition definition in definitions) {
                if (definition.Target != null &&
                    groups.TryGetValue(definition.Target, out List<string> groupedPrefabs)
                ) {
                    definition.Prefabs = groupedPrefabs;
                }
            }
            // Validation sees the merged list, so defaults and file entries are checked together;
            // the exception message only points to the parser's own diagnostic.
            if (!CreatureYaml.ValidateDefinitions(
                    definitions, "rules.yml modifier power")
            ) {
                throw new InvalidDataException(
                    "Invalid modifier definitions; see the named source parser diagnostic."
                );
            }
            return new Snapshot(definitions, enforcer, cleared);
        }

        /// <summary>
        /// Reads an optional list of match blocks under key; each block's match node becomes the
        /// target and its value part of the source label, e.g. "creatures.Troll".
        /// </summary>
        private static void ReadScopes(
            YamlMappingNode root,
            string key,
            List<LevelDefinition> definitions
        ) {
            YamlNode node = Child(root, key);
            if (node == null) {
                return;
            }
            if (!(node is YamlSequenceNode scopes)) {
                throw Error(node, key + " must be a list of match blocks.");
            }
            foreach (YamlNode child in scopes.Children) {
                if (!(child is YamlMappingNode scope)) {
                    throw Error(child, key + " entry must be a mapping.");
                }
                // Child returns null when match is absent, and Scalar then throws, so every block
                // needs a non-empty match.
                string match = Scalar(Child(scope, "match"), key + " match");
                definitions.AddRange(
                    ParseTarget(Child(scope, "match"), Project(scope), key + "." + match)
                );
            }
        }

        /// <summary>
        /// Takes the Enforcer modifiers from the pinned Karma defaults; a missing Enforcer mapping
        /// or modifiers key throws rather than yielding an empty set.
        /// </summary>
        private static YamlNode DefaultEnforcerNode() {
            YamlMappingNode defaults = Mapping(
                CreatureKarmaManager.BuildDefaultYaml(), "pinned CM Karma defaults"
            );
            YamlMappingNode enforcer = Child(defaults, "Enforcer") as YamlMappingNode;
            YamlNode node = enforcer == null ? null : Child(enforcer, "modifiers");
            return node ?? throw new InvalidDataException(
                "Pinned CM Karma defaults are missing Enforcer.modifiers."
            );
        }

        /// <summary>
        /// The out flag is TryReadModifierBlock's cleared result, which Prepare uses to decide
        /// replacement; the returned dictionary holds Clone results keyed ignoring case, so later
        /// OverlayFrom calls act on the copies.
        /// </summary>
        private static Dictionary<string, ModifierDefinition> ReadEnforcer(
            YamlNode node,
            string source,
            out bool cleared
        ) {
            if (!CreatureYaml.TryReadModifierBlock(
                    node,
                    source,
                    "Enforcer",
                    CreatureYaml.ModifierYamlContext.Karma,
                    out Dictionary<string, ModifierDefinition> modifiers,
                    out cleared
                )
            ) {
                throw new InvalidDataException(
                    "Invalid " + source + "; see source parser diagnostic."
                );
            }
            return Clone(modifiers);
        }

        /// <summary>
        /// Keys a row keeps when projected for the level parser; anything else in a group or match
        /// block, such as prefabs or match, is dropped.
        /// </summary>
        private static readonly HashSet<string> LevelFields = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase
        ) {
            "level",
            "damage",
            "damagePerLevel",
            "health",
            "healthPerLevel",
            "scalePerLevel",
            "distanceScaling",
            "modifierDistanceScaling",
            "modifiers"
        };

        /// <summary>
        /// Keeps level fields and biome-named sub-mappings, recursing into the latter so a biome
        /// block is filtered the same way; original key nodes are reused, so parser lines still
        /// point into the file. Example: a block with match, level and a biome key holding health
        /// and note keeps level and the biome key with only health.
        /// </summary>
        private static YamlMappingNode Project(YamlMappingNode row) {
            YamlMappingNode projected = new YamlMappingNode();
            foreach (KeyValuePair<YamlNode, YamlNode> pair in row.Children) {
                string key = Scalar(pair.Key, "rule field");
                if (LevelFields.Contains(key)) {
                    projected.Add(
                        pair.Key,
                        key.Equals(
                            "modifiers", StringComparison.OrdinalIgnoreCase
                        )
                            ? ModifierNames(pair.Value)
                            : pair.Value
                    );
                    continue;
                }
                // A key that resolves to a biome but holds a scalar or list is dropped without an
                // error.
                if (pair.Value is YamlMappingNode nested &&
                    CreatureKarmaManager.TryResolveBiomeName(key, out Heightmap.Biome _)
                ) {
                    projected.Add(pair.Key, Project(nested));
                }
            }
            return projected;
        }

        /// <summary>
        /// Non-mappings pass through untouched so the level parser reports them itself. Mapping
        /// keys keep their original nodes, except that crushing in any case becomes a new
        /// juggernaut scalar; a name repeated after that, ignoring case, throws. Example: {
        /// Crushing: 1, Juggernaut: 2 } throws on the second key.
        /// </summary>
        internal static YamlNode ModifierNames(YamlNode node) {
            if (!(node is YamlMappingNode mapping)) {
                return node;
            }
            YamlMappingNode names = new YamlMappingNode();
            foreach (KeyValuePair<YamlNode, YamlNode> pair in mapping.Children) {
                string key = Scalar(pair.Key, "modifier name");
                YamlNode mapped = key.Equals(
                        "crushing", StringComparison.OrdinalIgnoreCase
                    )
                    ? new YamlScalarNode("juggernaut")
                    : pair.Key;
                // The cast holds because Scalar has already rejected non-scalar keys and the
                // substituted juggernaut node is itself a scalar.
                if (names.Children.Keys.OfType<YamlScalarNode>().Any(
                        existing => string.Equals(
                            existing.Value,
                            ((YamlScalarNode)mapped).Value,
                            StringComparison.OrdinalIgnoreCase
                        )
                    )
                ) {
                    throw Error(
                        pair.Key,
                        "duplicate modifier name after Crushing/juggernaut alias resolution."
                    );
                }
                names.Add(mapped, pair.Value);
            }
            return names;
        }

        /// <summary>
        /// Wraps one target and its projected row for the level parser; an empty row returns no
        /// definitions instead of reaching the parser.
        /// </summary>
        private static List<LevelDefinition> ParseTarget(
            YamlNode target,
            YamlMappingNode row,
            string source
        ) {
            if (row.Children.Count == 0) {
                return new List<LevelDefinition>();
            }
            // Rebuilt as a one-key mapping of the file's own nodes, so the level parser's
            // diagnostics name the source label and the file's lines.
            YamlMappingNode root = new YamlMappingNode {
                { target, row }
            };
            if (!CreatureYaml.TryReadLevelDefinitions(root, source, out List<LevelDefinition> definitions)) {
                throw new InvalidDataException(
                    "Invalid " + source + "; see source parser diagnostic."
                );
            }
            return definitions;
        }

        /// <summary>
        /// Parses a complete YAML text such as the pinned defaults; any failure throws with the
        /// source label.
        /// </summary>
        private static List<LevelDefinition> ParseSource(string text, string source) {
            if (!CreatureYaml.TryReadLevelDefinitions(
                    text,
                    source,
                    out List<LevelDefinition> definitions
                )
            ) {
                throw new InvalidDataException(
                    "Invalid " + source + "; see source parser diagnostic."
                );
            }
            return definitions;
        }

        /// <summary>
        /// Requires exactly one document whose root is a mapping, so empty text, which loads no
        /// documents, and multi-document text both throw; duplicate-key checking then runs under
        /// the given label.
        /// </summary>
        private static YamlMappingNode Mapping(string text, string source) {
            YamlStream stream = new YamlStream();
            stream.Load(new StringReader(text));
            if (stream.Documents.Count != 1 ||
                !(stream.Documents[0].RootNode is YamlMappingNode root)
            ) {
                throw new InvalidDataException(
                    source + " must contain one mapping document."
                );
            }
            CreatureYaml.ValidateUniqueMappingKeys(root, source, "root");
            return root;
        }

        /// <summary>
        /// Returns the value of the first key equal ignoring case; with no match FirstOrDefault
        /// yields a default pair whose Value is null, which callers treat as absent.
        /// </summary>
        private static YamlNode Child(YamlMappingNode map, string key) {
            return map.Children.FirstOrDefault(
                entry => entry.Key is YamlScalarNode scalar &&
                    string.Equals(
                        scalar.Value, key, StringComparison.OrdinalIgnoreCase
                    )
            ).Value;
        }

        /// <summary>
        /// Null, non-scalar, empty and whitespace-only nodes all throw; the message carries only
        /// the label because the node may be null.
        /// </summary>
        private static string Scalar(YamlNode node, string label) {
            if (!(node is YamlScalarNode scalar) ||
                string.IsNullOrWhiteSpace(scalar.Value)
            ) {
                throw new InvalidDataException(
                    label + " needs a non-empty scalar."
                );
            }
            return scalar.Value;
        }

        /// <summary>
        /// Only builds the exception, so callers write throw Error(...).
        /// </summary>
        private static InvalidDataException Error(YamlNode node, string message) {
            return new InvalidDataException(
                "line " + node.Start.Line + ": " + message
            );
        }

        /// <summary>
        /// Serialises one mapping as a single YAML document; the false argument turns off anchor
        /// assignment, so repeated nodes are written out in full.
        /// </summary>
        private static string Write(YamlMappingNode root) {
            StringWriter writer = new StringWriter(CultureInfo.InvariantCulture);
            new YamlStream(new YamlDocument(root)).Save(writer, false);
            return writer.ToString();
        }

        /// <summary>
        /// Overlaying onto an empty dictionary clones every value, giving a copy keyed ignoring
        /// case whatever comparer the source used.
        /// </summary>
        private static Dictionary<string, ModifierDefinition> Clone(
            Dictionary<string, ModifierDefinition> source
        ) {
            Dictionary<string, ModifierDefinition> copy =
                new Dictionary<string, ModifierDefinition>(
                    StringComparer.OrdinalIgnoreCase
                );
            Overlay(copy, source);
            return copy;
        }

        /// <summary>
        /// Merges by name: an existing target entry is updated in place through OverlayFrom and a
        /// new name gets a clone, so source values are never stored directly; a null source does
        /// nothing.
        /// </summary>
        private static void Overlay(
            Dictionary<string, ModifierDefinition> target,
            Dictionary<string, ModifierDefinition> source
        ) {
            if (source == null) {
                return;
            }
            foreach (KeyValuePair<string, ModifierDefinition> pair in source) {
                if (target.TryGetValue(pair.Key, out ModifierDefinition current)) {
                    current.OverlayFrom(pair.Value);
                } else {
                    target[pair.Key] = pair.Value.Clone();
                }
            }
        }

        /// <summary>
        /// Renders the pinned Global and Boss modifiers plus the Karma Enforcer modifiers as a
        /// "modifier power" section, the same shape Prepare reads back.
        /// </summary>
        internal static string BuildDefaultSectionYaml() {
            YamlMappingNode defaults = Mapping(
                NativeModifierDefaults.BuildDefaultLevelOverrideYaml(),
                "pinned CM defaults"
            );
            YamlMappingNode power = new YamlMappingNode();
            foreach (string scope in new[] { "Global", "Boss" }) {
                YamlMappingNode child = (YamlMappingNode)Child(defaults, scope);
                power.Add(scope, Child(child, "modifiers"));
            }
            power.Add("Enforcer", DefaultEnforcerNode());
            string text = Write(new YamlMappingNode { { "modifier power", power } });
            // Document start and end marker lines are removed so the text is a bare section, and
            // line endings are normalised to a single newline.
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            return string.Join("\n", lines.Where(line => line != "---" && line != "..."));
        }

        /// <summary>
        /// The fields are readonly, but the list and dictionary they hold are the ones Prepare
        /// built, not copies.
        /// </summary>
        internal sealed class Snapshot {
            internal readonly List<LevelDefinition> Definitions;
            internal readonly Dictionary<string, ModifierDefinition> EnforcerModifiers;
            internal readonly bool EnforcerModifiersCleared;

            internal Snapshot(
                List<LevelDefinition> definitions,
                Dictionary<string, ModifierDefinition> enforcer,
                bool cleared
            ) {
                Definitions = definitions;
                EnforcerModifiers = enforcer;
                EnforcerModifiersCleared = cleared;
            }
        }

        /// <summary>
        /// Disposes the registered section at most once: the field is cleared before disposing, so
        /// a second Dispose returns early and NativeModifierRules is invalidated only after the
        /// first removal.
        /// </summary>
        private sealed class Lease : IDisposable {
            private IDisposable section;

            internal Lease(IDisposable section) {
                this.section = section;
            }

            public void Dispose() {
                IDisposable instance = section;
                section = null;
                if (instance == null) {
                    return;
                }
                instance.Dispose();
                NativeModifierRules.Invalidate();
            }
        }
    }
}
