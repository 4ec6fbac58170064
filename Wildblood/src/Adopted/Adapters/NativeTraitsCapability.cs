using System;
using System.Globalization;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Traits;
using UnityEngine;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace ZalraRia.Wildblood.Adopted.Adapters
{
    /// <summary>
    /// Cross-plugin wire for Native Creatures' genetic traits. Crucible
    /// resolves at zero and defers; the tuple field order is ABI. NC never stores the
    /// blob — it carries it egg-to-offspring and hands it back; read/write live here, on
    /// the behavior or on the prefab item. Weak-typed for the same reason as the stars
    /// adapter. Version first.
    /// </summary>
    public static class NativeTraitsCapability
    {
        public const string Id = "meadworks.creatures.traits";

        public static readonly System.Version Version = new System.Version(1, 0);

        /// <summary>
        /// Tuple field order is the contract callers bind to: Read, Inherit, Apply, EggEncode,
        /// EggDecode. Reordering or retyping a slot breaks every consumer compiled against it.
        /// </summary>
        public static readonly Tuple<
            System.Func<object, string>,
            System.Func<string, string, int, float, int, string>,
            System.Action<object, string>,
            System.Func<string, string>,
            System.Func<string, string>> Provider =
            Tuple.Create<
                System.Func<object, string>,
                System.Func<string, string, int, float, int, string>,
                System.Action<object, string>,
                System.Func<string, string>,
                System.Func<string, string>>(
                    Read, Inherit, Apply, EggEncode, EggDecode);

        public static void Register(ProductRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            // The full traits wire and the label-only probe share one Version, so bumping it moves
            // both together.
            registration.AddCapability(Id, Version, Provider);
            // Split probe (a caller wanting only the label must not trust a
            // provider on unknown content): labels alone, no inheritance/apply wire.
            registration.AddCapability(
                "meadworks.creatures.trait_labels",
                Version,
                (System.Func<object, string>)TraitLabels);
            // Breeding readiness is registered alongside, so a caller that sees the traits
            // capability also finds the readiness probe.
            BreedingReadiness.Register(registration);
        }

        /// <summary>
        /// The label source, reached without referencing the grid: a <see cref="ZDO"/>, a
        /// <see cref="Character"/> or its <see cref="ZNetView"/> resolves to the creature's
        /// own ZDO. Nothing FFS-specific — it is how any target(block) API arrives without a
        /// compile-time dependency.
        /// </summary>
        private static ZDO Data(object target)
        {
            var zdo = target as ZDO;
            if (zdo != null) return zdo;
            var character = target as Character;
            // A Character only resolves when its network view exists and is valid; otherwise it
            // falls through and yields null like any unknown target.
            if (character != null && character.m_nview != null && character.m_nview.IsValid()) return character.m_nview.GetZDO();
            var view = target as ZNetView;
            if (view != null && view.IsValid()) return view.GetZDO();
            return null;
        }

        public static string TraitLabels(object target)
        {
            try
            {
                // Labels are empty while the mutation module is off, even if the creature still
                // carries stored bits.
                if (!WildbloodModules.Active(WildbloodModule.Traits)) return "";
                var zdo = Data(target);
                if (zdo == null) return "";
                var set = TraitStore.ReadSet(zdo);
                var mutations = MutationCatalog.InOrder
                    .Where(mutation => (set.Mutations & (1 << (int)mutation)) != 0)
                    // Resolved ONCE, on the main thread, when this capability runs — never
                    // retranslated per frame.
                    .Select(mutation => WildbloodText.Text("mutation_" + mutation.ToString().ToLowerInvariant()));
                var modifiers = set.Modifiers
                    .Where(modifier => Enum.IsDefined(typeof(Modifier), modifier))
                    .Select(modifier => WildbloodText.Text("modifier_" + modifier.ToString().ToLowerInvariant()));
                // Distinct (a duplicate would print twice in the hover list), then
                // clamped to NC's own tooltip-line budget.
                var labels = mutations.Concat(modifiers).Distinct().Take(49);
                var joined = string.Join(", ", labels);
                // The length cap applies after joining, so the cut can land mid-label; 49 labels
                // can still exceed 1024 characters.
                return joined.Length <= 1024 ? joined : joined.Substring(0, 1024);
            }
            catch (Exception failure)
            {
                Report("trait labels", failure);
                return "";
            }
        }

        public static string Read(object target)
        {
            try
            {
                var zdo = Data(target);
                if (zdo != null) return TraitBlob.Encode(TraitStore.ReadSet(zdo));
                var item = target as ItemDrop.ItemData;
                if (item != null)
                {
                    // The current key wins; only when it is missing or fails to decode are the
                    // legacy egg keys tried.
                    if (item.m_customData.TryGetValue(TraitKeys.Blob, out var live) &&
                        TraitBlob.TryDecode(live, out var decoded)) return TraitBlob.Encode(decoded);
                    // An egg in the legacy format still counts: without this
                    // read the by-design first-meeting roll would silently ignore it.
                    if ((item.m_customData.TryGetValue(TraitKeys.EggTraits, out var carried) ||
                        item.m_customData.TryGetValue(TraitKeys.Legacy(TraitKeys.EggTraits), out carried)) &&
                        TryLegacyEgg(carried, out var migrated)) return migrated;
                }
                // Empty string means no traits and is also what every failure returns, so callers
                // cannot tell the two apart.
                return "";
            }
            catch (Exception failure) { Report("read", failure); return ""; }
        }

        public static string Inherit(string mother, string sire, int newbornLevel,
            float mutationChance, int seed)
        {
            try
            {
                // NC's *effective* chance for this birth (its own WildPerc plus any
                // absorbed Enhanced Breeding bonus) — an Enhanced Breeding victory thus
                // scales Wildblood's roll too, since TraitInheritance honours the cap we
                // pass rather than reading its own configured value.
                if (!WildbloodModules.ProductActive(out _) || WildbloodPlugin.Settings?.Get(WildbloodSettings.General.Enabled) != true || !RuleState.Active.Breeding.Enabled) {
                    return "";
                }
                var configured = RuleState.Active.Breeding.MutationChance;
                // The cap is the lower of the caller's chance and the configured one, clamped to
                // 0..100; a NaN or infinity on either side disables mutation for this birth.
                // Example: caller 40, configured 25 gives 25.
                mutationChance = float.IsNaN(mutationChance) || float.IsInfinity(mutationChance) || float.IsNaN(configured) || float.IsInfinity(configured) ? 0f : Math.Max(0f, Math.Min(100f, Math.Min(mutationChance, configured)));
                var active = 0;
                if (WildbloodModules.Active(WildbloodModule.Traits)) {
                    foreach (var mutation in MutationCatalog.InOrder) {
                        if (RuleState.Active.IsEnabled(mutation)) {
                            // Only mutations enabled by the active rules can be inherited; with
                            // the module off the mask stays 0.
                            active |= 1 << (int)mutation;
                        }
                    }
                }
                // Without settings the modifier cap falls back to the four-modifier setting.
                var cap = Modifiers.Count(WildbloodPlugin.Settings?.Get(WildbloodSettings.Traits.CreatureModifiers) ?? ModifierCap.Max4);
                // The decode result is ignored; a failed decode leaves the default set, which
                // encodes as no traits.
                var inherit = TraitBlob.TryDecode(TraitInheritance.Inherit(mother, sire,
                    mutationChance, active, 0, _ => WildbloodModules.Active(WildbloodModule.Traits) && cap > 0, new SeededDice(seed),
                    WildbloodPlugin.Settings?.Get(WildbloodSettings.Traits.TamedKeepTraits) != false), out var inherited);
                return TraitBlob.Encode(new TraitSet(
                    inherited.Mutations,
                    inherited.Modifiers.GroupBy(Modifiers.GroupOf).Select(group => group.First()).Take(cap), inherited.Biome));
            }
            catch (Exception failure) { Report("inherit", failure); return ""; }
        }

        public static void Apply(object target, string blob)
        {
            try
            {
                var zdo = Data(target);
                // Only the ZDO owner writes, so two peers never apply the same birth.
                if (zdo == null || !zdo.IsOwner()) return;
                if (!WildbloodModules.ProductActive(out _) || WildbloodPlugin.Settings?.Get(WildbloodSettings.General.Enabled) != true || !TraitBlob.TryDecode(blob, out var incoming)) {
                    return;
                }
                // NC owns the mutation bars; it writes its own mods into this same
                // m_mutations string around the apply hook. Strip those bits — NC mutations
                // are NOT Wildblood mutations and never count on the creature.
                var character = target as Character ?? ((target as ZNetView)?.GetComponent<Character>());
                // With no live Character, the prefab's Character is used only to read which
                // mutation bits the native side owns.
                if (character == null && ZNetScene.instance != null)
                    character = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.GetComponent<Character>();
                var nativeOwned = character != null ? MutationBars.Of(character) : 0;
                TraitStore.ApplyBlob(zdo, TraitBlob.Encode(new TraitSet(
                    incoming.Mutations & ~nativeOwned, incoming.Modifiers, incoming.Biome)));
            }
            catch (Exception failure) { Report("apply", failure); }
        }

        public static string EggEncode(string blob)
        {
            try { return TraitBlob.EggEncode(blob); }
            catch (Exception failure) { Report("egg encode", failure); return ""; }
        }

        public static string EggDecode(string escaped)
        {
            try
            {
                var decoded = TraitBlob.EggDecode(escaped);
                // A decoded value that is not in the three-number legacy shape passes through
                // unchanged.
                return TryLegacyEgg(decoded, out var blob) ? blob : decoded;
            }
            catch (Exception failure) { Report("egg decode", failure); return ""; }
        }

        /// <summary>The legacy native egg was <c>"12,5,8"</c> (level, mutation, biome).
        /// A mid-upgrade hatch or first meeting would otherwise lose the mutations and
        /// reroll a living tame; widening <see cref="TraitBlob"/> itself is the other half.</summary>
        private static bool TryLegacyEgg(string record, out string blob)
        {
            blob = "";
            var part = record.Split(',');
            // All three fields must parse as non-negative invariant integers; anything else,
            // including extra commas, is rejected.
            if (part.Length != 3 ||
                !int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) || level < 0 ||
                !int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var mutations) || mutations < 0 ||
                !int.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var biome) || biome < 0)
            {
                return false;
            }
            // The legacy level is parsed for validation only and not carried into the blob; the
            // legacy egg had no modifiers.
            blob = TraitBlob.Encode(new TraitSet(mutations, System.Array.Empty<Modifier>(),
                TraitStore.PortableBiome((Heightmap.Biome)biome)));
            return true;
        }

        private static void Report(string operation, Exception error)
        {
            // Only the exception type is logged, not its message or stack.
            Log.Warn("Wildblood traits " + operation + ": " + error.GetType().Name);
        }
    }
}
