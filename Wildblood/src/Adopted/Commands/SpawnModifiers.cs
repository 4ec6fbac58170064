using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.AdoptedCm;
using ZalraRia.Wildblood.Runtime;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Commands
{
    // Any loose trailing token that names a registered modifier is picked out
    // of the spawn arguments, forced after the elite resolves, and reported as
    // applied or skipped.
    public static class SpawnModifiers
    {
        private const string Prefix = "mod:";
        private const float ResolveSeconds = 10f;

        // One loose argument is one thing: an elite path/mutation name, or a
        // registered modifier. Explicitly `mod:`-prefixed tokens are always
        // modifiers; a bare token counts as a modifier only when it is not an
        // elite name, so `wildblood s Troll MyEliteMutation` (closed list) still
        // parses exactly as before while an unknown bare name stays an elite
        // argument and hits the mistyped-name check as it always did.
        public static List<string> Split(Terminal.ConsoleEventArgs args, int first, bool boss, out List<string> modifiers)
        {
            List<string> elite = new List<string>();
            modifiers = new List<string>();
            for (int i = first; i < args.Length; i++)
            {
                string token = args[i];
                bool prefixed = token.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);
                string name = prefixed ? token.Substring(Prefix.Length) : token;
                // With boss set, every bare token stays an elite argument; otherwise a bare token
                // is an elite argument only when it parses as a mutation name.
                bool eliteToken = !prefixed && (boss || MutationCatalog.FromName(token).HasValue);
                string key = eliteToken ? null : Key(name);
                // Duplicates are collapsed by normalized key, so `mod:X` and a bare X add one
                // entry, kept in first-seen order.
                if (key != null)                { if (!modifiers.Contains(key)) modifiers.Add(key); }
                else if (prefixed)              CommandReply.Send(args, "wildblood spawn: unknown modifier '" + name + "', skipped.");
                else/* bare elite token        */ elite.Add(token);
            }
            return elite;
        }

        private static string Key(string name)
        {
            List<string> keys;
            // A bare "mod:" leaves an empty name, which yields null and is reported as unknown; a
            // name that normalizes to several keys is also rejected.
            return name.Length != 0 && CreatureModifierManager.TryNormalizeForcedModifierKeys(
                new[] { name }, out keys, out string _) && keys.Count == 1 ? keys[0] : null;
        }

        public static void ApplyWhenResolved(Terminal.ConsoleEventArgs args, EliteController controller, List<string> modifiers)
        {
            // The coroutine runs on the controller, so it stops if that object is destroyed or
            // disabled.
            if (modifiers.Count > 0) controller.StartCoroutine(Apply(args, controller, modifiers));
        }

        // Forcing waits until the controller has resolved its creature, or
        // gives up after a fixed time.
        private static IEnumerator Apply(Terminal.ConsoleEventArgs args, EliteController controller, List<string> modifiers)
        {
            // Time.time is scaled game time: starting at 3.0, waiting ends at 13.0 unless the game
            // is paused longer.
            float deadline = Time.time + ResolveSeconds;
            while (controller != null && !controller.Ready && Time.time < deadline) yield return null;
            // Ready is checked again because the loop also ends on timeout or a destroyed
            // controller.
            Character creature = controller != null && controller.Ready ? controller.Creature : null;
            if (creature == null)
            {
                CommandReply.Send(args, WildbloodText.Text("spawn_modifiers_unresolved"));
                yield break;
            }
            if (!CreatureModifierManager.TryApplyForcedModifiers(creature, modifiers, out string reason))
            {
                CommandReply.Send(args, WildbloodText.Format("spawn_modifiers_failed", reason));
                yield break;
            }
            // Any requested key not found among the stored keys, ignoring case, is reported as
            // dropped.
            List<string> kept = CreatureModifierManager.StoredModifierKeys(creature);
            foreach (string dropped in modifiers.Where(m => !kept.Contains(m, StringComparer.OrdinalIgnoreCase))) CommandReply.Send(args, WildbloodText.Format("spawn_modifier_dropped", CreatureModifierManager.GetModifierDisplayName(dropped)));
            if (kept.Count > 0)
                CommandReply.Send(
                    args,
                    WildbloodText.Format("spawn_modifiers_applied", string.Join(", ", kept.Select(CreatureModifierManager.GetModifierDisplayName))));
        }
    }
}
