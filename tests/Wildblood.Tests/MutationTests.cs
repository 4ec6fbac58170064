/*
 * Host tests for mutations. They check that a rolled mutation stays on its creature across a
 * reload. They also exercise each family in play: stealing, rooting, piercing and leeching, then
 * shrieks, decoys, death effects, trails, hunting, cloaking, plates, corrosion and speed. Every
 * test begins with Start, so neither other creatures nor modifiers interfere. Each then spawns the
 * creature it needs, naming its mutations, through the wildblood spawn command. The assertions
 * compare health, status effects and console output before and after a hit or a wait.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Runtime;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Stars;
using ZalraRia.Wildblood.Traits;
using TraitMutations = ZalraRia.Wildblood.Traits.Mutations;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>Mutations: rolled and kept on the creature, and each family acting in play, through the host.</summary>
[Collection("Host")]
public class MutationTests
{
    /// <summary>
    /// The local player that every command here acts on or around.
    /// </summary>
    private static Player Me => Player.m_localPlayer;

    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings.Entry(setting).BoxedValue = value;

    /// <summary>The creature commands on, no modifier rolled beside the mutations, no other creature about.</summary>
    private static HostFixture Start()
    {
        var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        Set(WildbloodSettings.Traits.CreatureModifiers, ModifierCap.Off);
        host.Run("spawns off");
        // Clears any creature already present, so the single-creature lookups below hold.
        host.Run("killall 200");
        return host;
    }

    /// <summary>
    /// Matches by name prefix because instantiated creatures carry a suffix after the prefab name;
    /// dead ones are left out.
    /// </summary>
    private static Character[] All(string prefab) => Character.GetAllCharacters()
        .Where(c => c.name.StartsWith(prefab, StringComparison.Ordinal) && !c.IsDead()).ToArray();

    /// <summary>
    /// Fails the test unless exactly one live match exists.
    /// </summary>
    private static Character One(string prefab) => Assert.Single(All(prefab));

    [Fact]
    public void A_rolled_mutation_is_kept_on_the_creature_across_a_reload()
    {
        using var host = Start();
        Set(WildbloodSettings.Stars.Difficulty, Difficulty.Custom);
        string rules = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        string meadows = "mutation chance: [2.5,  3.5,  5,    6,    7.5,  10]";
        // Guards the replacement: if the shipped line changed, Replace would leave the rules
        // untouched, and this assert fails first.
        Assert.Contains(meadows, File.ReadAllText(rules));
        // A single chance of 100 makes every spawn roll a mutation.
        File.WriteAllText(rules, File.ReadAllText(rules).Replace(meadows, "mutation chance: [100]"));
        host.Run("wait 3");

        host.Run("spawn Greydwarf 3");
        Character[] rolled = All("Greydwarf");
        // Keyed by ZDOID, which survives the reload while the objects themselves do not.
        var masks = rolled.ToDictionary(c => c.GetZDOID(), c => c.GetComponent<EliteController>().Traits.Mask);
        // The shipped rules let one mutation onto a creature.
        Assert.All(masks.Values, mask => Assert.Single(TraitMutations.Of(mask)));
        host.Session.Reload();
        host.Run("frames 5");

        // Unity treats destroyed objects as equal to null, so every old instance is gone after the
        // reload.
        Assert.All(rolled, old => Assert.True(old == null));
        // The reloaded creatures carry the same ids and the same masks.
        Assert.Equal(masks, All("Greydwarf").ToDictionary(c => c.GetZDOID(), c => c.GetComponent<EliteController>().Traits.Mask));
    }

    [Fact]
    public void A_mutated_blow_steals_roots_pierces_armour_and_heals_the_striker()
    {
        using var host = Start();
        host.Run("give ArmorLeatherChest 1");
        host.Run("equip ArmorLeatherChest");
        host.Run("give Flint 5");
        // Health is read before the spawn, so the difference after it is the damage dealt within
        // that command.
        float before = Me.GetHealth();

        host.Run("wildblood spawn Greydwarf 1 thieving binding piercing leeching");
        float pierced = before - Me.GetHealth();

        // Thieving took the flint, and binding left the rooted effect.
        Assert.DoesNotContain("Flint", host.Run("inventory"));
        Assert.True(Me.GetSEMan().HaveStatusEffect("wildblood_rooted"));
        Character leech = One("Greydwarf");
        // Wounds the leecher; two seconds later its health must have risen.
        host.Run("hit 30 Greydwarf");
        float wounded = leech.GetHealth();
        host.Run("wait 2");
        Assert.True(leech.GetHealth() > wounded);
        host.Run("killall");
        before = Me.GetHealth();
        // A plain greydwarf's first blow loses more to the tunic.
        host.Run("wildblood spawn Greydwarf 1");
        // The plain blow is measured the same way, with the tunic still worn.
        Assert.True(pierced > before - Me.GetHealth());
    }

    [Fact]
    public void A_struck_creature_shrieks_leaves_a_decoy_and_keeps_its_footing()
    {
        using var host = Start();
        // A deer deals no damage, so the player stands through the whole test.
        host.Run("wildblood spawn Deer 1 screecher cloning juggernaut");
        Character creature = One("Deer");

        // One blow of 8 sets off all three mutations at once.
        host.Run("hit 8 Deer");

        // A zero stagger timer shows the blow did not stagger it.
        Assert.Equal(0f, creature.GetBaseAI().m_staggerTimer);
        Character decoy = Assert.Single(All("Deer"), c => c != creature);
        Assert.NotNull(decoy.GetComponent<CloneDecoy>());
        // Right after the hit the attack command is refused, and five seconds later it succeeds.
        Assert.Contains("Can't attack yet.", host.Run("attack Deer"));
        host.Run("wait 5");
        Assert.Contains("Attacked Deer", host.Run("attack Deer"));
    }

    [Fact]
    public void Dying_mutated_creatures_drop_gold_splinter_and_burst()
    {
        using var host = Start();
        host.Run("wildblood spawn Deer 1 gilded");
        host.Run("wait 2");
        // Within two seconds the gilded deer is more than 6 m from the player.
        Assert.True(Vector3.Distance(One("Deer").transform.position, Me.transform.position) > 6f);
        host.Run("hit 1000 Deer");
        // Once killed, it leaves 20 coins within 50 m.
        Assert.Contains("item Coins x20", host.Run("nearby 50"));

        host.Run("wildblood spawn Neck 2 splintering");
        host.Run("hit 1000 Neck");
        // The single Neck has become two after its death.
        Assert.Equal(2, All("Neck").Length);
        // The splinters go too, so nothing else strikes or shoves the player.
        host.Run("killall");
        host.Run("wait 1");
        host.Run("killall");
        Assert.Empty(All("Neck"));

        host.Run("wildblood spawn Greydwarf 1 bloated");
        host.Run("hit 1000 Greydwarf");
        // Health is read just after the kill, so the wait captures only the blast.
        float before = Me.GetHealth();
        host.Run("wait 2");
        // The Bloated blast goes off 1.5 seconds after the death: 40 damage to what stands within 4 m.
        Assert.Equal(40f, before - Me.GetHealth(), 1);
    }

    [Fact]
    public void Trails_and_clouds_slow_chill_ice_burn_and_poison_the_player_standing_in_them()
    {
        using var host = Start();
        host.Run("wildblood spawn Deer 1 mudbound frostbound flamebound miasmic");
        // Struck, the deer turns on the player, and a creature breathes its clouds while it fights.
        host.Run("hit 1 Deer");
        float before = Me.GetHealth();

        // Steps 3 m aside, into what the deer left behind.
        host.Run("goto 0 3");
        host.Run("frames 10");

        // Each mutation shows on the player: the slow, the frost aura, lowered static friction and
        // lost health.
        Assert.True(Me.GetSEMan().HaveStatusEffect("wildblood_trail_slow"));
        Assert.True(Me.GetSEMan().HaveStatusEffect("wildblood_frost_aura"));
        Assert.True(Me.m_collider.material.staticFriction < 0.6f);
        Assert.True(Me.GetHealth() < before);
    }

    [Fact]
    public void A_hunter_chases_far_calls_the_idle_and_eats_the_weak()
    {
        using var host = Start();
        // A short-sighted greydwarf that does not see the player for itself.
        Character called = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), new Vector3(0f, 0f, 15f), Quaternion.identity).GetComponent<Character>();
        // A view range of 5 at 15 m keeps it from seeing the player, which the next assert
        // confirms.
        called.GetBaseAI().m_viewRange = 5f;
        host.Run("frames 5");
        Assert.Null(((MonsterAI)called.GetBaseAI()).GetTargetCreature());

        host.Run("wildblood spawn Greydwarf 1 relentless howling devouring");
        Character hunter = All("Greydwarf").Single(c => c != called);
        // A devourer leaves players be until one strikes it.
        host.Run("hit 1 Greydwarf");
        // Max health before eating, for comparison once the Neck is gone.
        float fasting = hunter.GetMaxHealth();
        host.Run("spawn Neck");
        host.Run("wait 2");
        // The called greydwarf now targets the player, though it never saw them itself.
        Assert.Same(Me, ((MonsterAI)called.GetBaseAI()).GetTargetCreature());
        Assert.Empty(All("Neck"));
        // Eating the Neck raised the devourer's max health.
        Assert.True(hunter.GetMaxHealth() > fasting);

        // The player moves 60 m away, and the relentless hunter must follow past x = 10.
        host.Run("goto 60 0");
        host.Run("wait 3");
        Assert.True(hunter.transform.position.x > 10f);
    }

    [Fact]
    public void A_cloaked_creature_is_unseen_from_afar_and_a_blinking_one_jumps_beside_its_target()
    {
        using var host = Start();
        host.Run("wildblood spawn Greydwarf 1 cloaked blinking");
        Character creature = One("Greydwarf");
        CloakBehaviour cloak = creature.GetComponent<CloakBehaviour>();
        // Close by, the cloaked creature is visible.
        Assert.False(cloak.Hidden);
        host.Run("goto 0 -40");
        host.Run("wait 1");
        // From 40 m it hides within a second, and it shows again as soon as the player is back.
        Assert.True(cloak.Hidden);
        host.Run("goto 0 0");
        Assert.False(cloak.Hidden);

        host.Run("hit 20 Greydwarf");
        float jump = 0f;
        // Polls for at most 150 frames, looking for a single frame in which the creature moves 2 m
        // or more.
        for (int frame = 0; frame < 150 && jump < 2f; frame++)
        {
            Vector3 was = creature.transform.position;
            host.Run("frames 1");
            jump = Vector3.Distance(was, creature.transform.position);
        }
        Assert.True(jump >= 2f);
    }

    [Fact]
    public void Plates_blunt_a_blow_and_a_ward_returns_part_of_it()
    {
        using var host = Start();
        // Deer and Hen are tried in turn, each killed before the next.
        foreach (string prefab in new[] { "Deer", "Hen" })
        {
            host.Run("wildblood spawn " + prefab + " 1 plated warding");
            Character creature = One(prefab);
            float mine = Me.GetHealth(), theirs = creature.GetHealth();
            host.Run("hit 8 " + prefab);
            // Armour 40 takes its most, 55%, off a blow of 8, and 30% of the rest comes back.
            Assert.Equal(theirs - 3.6f, creature.GetHealth(), 2);
            // Of the blow of 8, 8 × 0.45 = 3.6 lands on the creature, and 30% of that 3.6, or
            // 1.08, comes back to the player.
            Assert.Equal(mine - 1.08f, Me.GetHealth(), 2);
            host.Run("killall");
        }
    }

    [Fact]
    public void A_corrodent_blow_wears_the_gear_worn()
    {
        using var host = Start();
        host.Run("give ArmorLeatherChest 1");
        host.Run("equip ArmorLeatherChest");
        foreach (string prefab in new[] { "Greydwarf", "Neck" })
        {
            // Durability is read before each spawn, so each expected message sits 3 below the
            // current value.
            float durability = Me.m_chestItem.m_durability;
            // The spawn and wait outputs are joined, so the corrosion notice may appear in either.
            string seen = host.Run("wildblood spawn " + prefab + " 1 corrodent") + host.Run("wait 2");
            Assert.Contains($"Leather tunic corroded: {durability - 3} durability left.", seen);
            host.Run("killall");
        }
    }

    [Fact]
    public void Frost_mends_a_frostbound_creature()
    {
        using var host = Start();
        host.Run("give MaceSilver 1");
        host.Run("equip MaceSilver");
        foreach (string prefab in new[] { "Deer", "Hen" })
        {
            host.Run("wildblood spawn " + prefab + " 1 frostbound");
            Character creature = One(prefab);
            // Wounds it by 4 first, so the frost heal has something to mend.
            host.Run("hit 4 " + prefab);
            // From max − 4, the frost can restore only the 4 missing before the blunt 4 land, so
            // health ends at max − 4 again.
            host.Run("attack " + prefab);
            // The mace's 20 frost heal the wound before its 4 blunt land.
            Assert.Equal(creature.GetMaxHealth() - 4f, creature.GetHealth(), 2);
            host.Run("killall");
        }
    }

    [Fact]
    public void Stars_and_madness_quicken_a_creature()
    {
        using var host = Start();
        // Each case gives the spawn arguments, the prefab to find, and the least multiple of its
        // base speed to cover in one second.
        foreach (var (spawn, prefab, least) in new[] { ("Greydwarf 5", "Greydwarf", 1.1f), ("Neck 1 mad", "Neck", 1.5f) })
        {
            host.Run("wildblood spawn " + spawn);
            Character creature = One(prefab);
            // Moving the player 20 m off gives the creature ground to cover.
            host.Run("goto 0 -20");
            Vector3 from = creature.transform.position;
            host.Run("wait 1");
            float speed = ZNetScene.instance.GetPrefab(prefab).GetComponent<Character>().m_speed;
            // The distance covered in one second must exceed base m_speed times the factor: 1.1
            // for five stars, 1.5 for Mad.
            Assert.True(Vector3.Distance(from, creature.transform.position) > speed * least);
            host.Run("goto 0 0");
            host.Run("killall");
        }
    }

    [Fact]
    public void A_devourer_leaves_the_player_be_until_struck()
    {
        using var host = Start();
        foreach (string prefab in new[] { "Greydwarf", "Neck" })
        {
            float before = Me.GetHealth();
            host.Run("wildblood spawn " + prefab + " 1 devouring");
            host.Run("wait 3");
            // Three seconds beside the player without a hit leave its health untouched.
            Assert.Equal(before, Me.GetHealth());
            host.Run("hit 1 " + prefab);
            host.Run("wait 3");
            Assert.True(Me.GetHealth() < before);
            host.Run("killall");
        }
    }

    [Fact]
    public void A_hidden_cloaked_creature_shows_no_plate()
    {
        using var host = Start();
        foreach (string prefab in new[] { "Deer", "Greydwarf" })
        {
            host.Run("wildblood spawn " + prefab + " 1 cloaked");
            // The frame output carries a "[plate" line for each nameplate drawn.
            Assert.Contains("[plate " + prefab, host.Run("frames 1"));
            host.Run("goto 0 -20");
            host.Run("wait 1");
            Assert.True(One(prefab).GetComponent<CloakBehaviour>().Hidden);
            // Once the creature is hidden, its plate is no longer drawn.
            Assert.DoesNotContain("[plate " + prefab, host.Run("frames 1"));
            host.Run("goto 0 0");
            host.Run("killall");
        }
    }

    [Fact]
    public void A_thief_eaten_whole_drops_what_it_stole()
    {
        foreach (string prefab in new[] { "Neck", "Boar" })
        {
            // A fresh host each pass, disposed at the end of the iteration.
            using var host = Start();
            host.Run("give Flint 1");
            host.Run("wildblood spawn " + prefab + " 1 thieving");
            // The nearest match is taken as the thief, since the prefix may match more than one
            // creature.
            Character thief = All(prefab).OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();
            // A boar only turns on the player once struck.
            host.Run("hit 1 " + prefab);
            host.Run("wait 1");
            Assert.DoesNotContain("Flint", host.Run("inventory"));
            host.Run("wildblood spawn Greydwarf 1 devouring");
            // Struck, the devourer comes up beside the thief.
            host.Run("hit 1 Greydwarf");
            host.Run("wait 3");
            // The thief has been eaten and destroyed, and pickup then recovers the flint it
            // dropped.
            Assert.True(thief == null);
            host.Run("pickup");
            Assert.Contains("Flint", host.Run("inventory"));
        }
    }
}
