/*
 * Spawns one creature from a console command and seeds it with the traits given. It reads an
 * optional star count, then sorts the remaining words into mutations, Aspects and modifier keys.
 * Any unknown name rejects the whole command before anything is created. The traits are written
 * into the new object's ZDO for its controller to adopt, and the level is set from the stars.
 * Forced modifiers wait until the controller has settled.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Bosses;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Commands;

/// <summary>
/// <c>wildblood spawn &lt;prefab&gt; [stars] [mutation...] [mod:&lt;key&gt;...]</c>: spawns one creature in front
/// of the player with the stars and mutations given (Aspects for a boss), and forces the modifiers
/// once it has settled.
/// </summary>
public static class SpawnCommand
{
    public static void Run(Terminal.ConsoleEventArgs args)
    {
        Player player = Player.m_localPlayer;
        if (args.Length < 3) { CommandReply.Send(args, "wildblood spawn <prefab> [stars] [mutation...] [mod:<key>...]"); return; }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[2]) : null;
        Character body = prefab != null ? prefab.GetComponent<Character>() : null;
        if (player == null || body == null || body is Player) { CommandReply.Send(args, "wildblood spawn: no creature '" + args[2] + "'."); return; }

        int first = 3, stars = 0;
        // If the fourth word is a whole number it is the star count and names begin after it;
        // otherwise names begin at the fourth word and stars stay 0.
        if (args.Length > 3 && int.TryParse(args[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out stars)) first = 4;
        // With a maximum of 5, a request of 9 becomes 5 and a request of -2 becomes 0.
        stars = Mathf.Clamp(stars, 0, RuleState.Active.MaxStars);
        bool boss = body.IsBoss();
        List<string> names = SpawnModifiers.Split(args, first, boss, out List<string> modifiers);
        int mask = 0, extras = 0;
        Aspect headline = Aspect.None;
        foreach (string name in names)
        {
            // A mutation name wins over an Aspect of the same name. The first Aspect becomes the
            // headline and later ones are ORed into extras, so words A B C give headline A with B
            // and C as extra bits.
            if (MutationCatalog.FromName(name) is Mutation mutation) mask |= Wildblood.Traits.Mutations.Bit(mutation);
            else if (boss && AspectCatalog.FromName(name) is Aspect aspect && aspect != Aspect.None)
            {
                if (headline == Aspect.None) headline = aspect;
                else extras |= Bosses.Aspects.Bit(aspect);
            }
            else { CommandReply.Send(args, "wildblood spawn: unknown " + (boss ? "Aspect or mutation" : "mutation") + " '" + name + "'."); return; }
        }

        // Placed 3 m ahead along the player's facing, with no rotation.
        GameObject made = Object.Instantiate(prefab, player.transform.position + player.transform.forward * 3f, Quaternion.identity);
        Character creature = made.GetComponent<Character>();
        ZDO zdo = creature.m_nview != null && creature.m_nview.IsValid() ? creature.m_nview.GetZDO() : null;
        if (zdo != null)
        {
            // The controller takes what it is handed as its roll, as a boss takes its altar's.
            zdo.Set(TraitKeys.Source, (int)SpawnSource.Command);
            TraitStore.SetSire(zdo, new CreatureTraits(stars, mask));
            if (boss)
            {
                zdo.Set(TraitKeys.Aspect, (int)headline);
                zdo.Set(TraitKeys.AspectExtra, extras);
            }
        }
        // Zero stars leaves the prefab's own level untouched.
        if (stars > 0) creature.SetLevel(StarMath.LevelOfStars(stars));
        // This copy only feeds the reply below; the creature's traits are the ones written to its
        // ZDO.
        var traits = new CreatureTraits(stars, mask) { ExtraAspects = extras };
        CommandReply.Send(args, "wildblood spawn: " + prefab.name + " " + stars + "★" +
            string.Concat(traits.Active().Select(m => " " + Wildblood.Traits.Mutations.Id(m))) +
            (headline != Aspect.None ? " " + AspectCatalog.Key(headline) : "") + string.Concat(Bosses.Aspects.Of(extras).Select(a => " " + AspectCatalog.Key(a))));
        if (modifiers.Count == 0) return;
        EliteController controller = made.GetComponent<EliteController>();
        if (controller != null) SpawnModifiers.ApplyWhenResolved(args, controller, modifiers);
        else CommandReply.Send(args, WildbloodText.Text("spawn_modifiers_unresolved"));
    }
}
