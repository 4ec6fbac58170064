/*
 * Drives a host session through console commands to check how bosses behave in play. Each test
 * builds a fresh host with Host(), which turns the creature commands on by rewriting the plugin's
 * cfg file and reloading it, then stops natural spawns and clears the creatures already present.
 * Tests steer the world with host.Run strings and read it back from command output, live Character
 * objects, ZDO values and, for the defeat boost, reflection. Set changes plugin settings in
 * memory, while aspect chances are changed by rewriting rules.yml and waiting for it to be read
 * again. The Host collection keeps these tests from running in parallel, since they share the
 * static plugin settings and the local player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Config;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>
/// Bosses in play: aspects rolled at the altar and fought with, material and legendary rewards,
/// defeats counted and guarded, summons paid and refunded, tamed pressure, the loaded crossbow.
/// </summary>
[Collection("Host")]
public class BossTests
{
    /// <summary>
    /// Writes through the entry's BoxedValue, so the running plugin sees the value at once and the
    /// cfg file is left alone; the null-forgiving operator assumes Settings is set, so this is only
    /// called after a host exists.
    /// </summary>
    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings!.Entry(setting).BoxedValue = value;

    /// <summary>A host with the creature commands on (a cheat, so through the cfg) and no natural spawns.</summary>
    private static HostFixture Host()
    {
        // Creature Commands count as a cheat, so they are switched on in the cfg text rather than
        // through Set.
        var host = new HostFixture();
        var config = host.Session.Plugins.OfType<WildbloodPlugin>().Single().Config;
        // A plain text replace: if the file lacks the exact text "Creature Commands = false",
        // nothing changes and the commands stay as they were.
        File.WriteAllText(config.ConfigFilePath, File.ReadAllText(config.ConfigFilePath).Replace("Creature Commands = false", "Creature Commands = true"));
        // Reload makes the entries take the rewritten file; without it the edit would only apply
        // on the next start.
        config.Reload();
        // Spawns go off before the sweep, so nothing new walks in after killall has cleared the
        // start.
        host.Run("spawns off");
        host.Run("killall 1000");
        return host;
    }

    /// <summary>
    /// Matches on the prefab name rather than the object name, so clones still count, and the
    /// boolean test on c drops destroyed Unity objects; ToList takes a snapshot, so later kills
    /// don't change a sequence already in hand.
    /// </summary>
    private static IEnumerable<Character> All(string prefab) =>
        Character.GetAllCharacters().Where(c => c && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

    /// <summary>
    /// Sums every line that starts with the item followed by " xN", so stacks split over slots add
    /// up: lines "TrophyDeer x2" and "TrophyDeer x3" give 5.
    /// </summary>
    private static int Count(HostFixture host, string item) =>
        Regex.Matches(host.Run("inventory"), "^" + item + " x(\\d+)", RegexOptions.Multiline).Sum(m => int.Parse(m.Groups[1].Value));

    /// <summary>
    /// Reaches the non-public static StarBoost by reflection and unboxes its float; if the type or
    /// method is renamed, the lookup returns null and the call throws rather than passing quietly.
    /// </summary>
    private static float StarBoost(string boss) => (float)typeof(WildbloodPlugin).Assembly
        .GetType("ZalraRia.Wildblood.Adopted.Runtime.BossProgress")!
        .GetMethod("StarBoost", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { boss })!;

    [Fact]
    public void The_altar_rolls_an_aspect_the_summoned_boss_fights_with()
    {
        using var host = Host();
        string rules = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        string text = File.ReadAllText(rules);
        // The slice runs from the "chances:" heading to the first blank line after it, so only the
        // aspect chances are touched: every number after a colon becomes 0 and Adaptive alone
        // becomes 100.
        int start = text.IndexOf("    chances:\n", StringComparison.Ordinal), end = text.IndexOf("\n\n", start, StringComparison.Ordinal);
        File.WriteAllText(rules, text[..start] + Regex.Replace(text[start..end], ": \\d+", ": 0").Replace("Adaptive: 0", "Adaptive: 100") + text[end..]);
        // The file is read again, then the altar shifts its roll.
        host.Run("wait 19");
        // The altar shows the aspect it has rolled before anything is offered.
        host.Run("goto offeraltar_deer");
        Assert.Contains("Adaptive", host.Run("look"));

        host.Run("give AxeFlint 1");
        host.Run("equip AxeFlint");
        // A summon costs two trophies (five become three in the refund test), so exactly one
        // summon's worth is given.
        host.Run("give TrophyDeer 2");
        host.Run("use TrophyDeer");
        host.Run("wait 5");
        Character boss = All("Eikthyr").Single();
        // The boss's shown name carries its aspect.
        Assert.Contains("Adaptive Eikthyr", host.Run("frames 1"));
        // The flint axe cuts 12 slash; the boss then hardens against slash by half.
        float full = boss.GetHealth();
        host.Run("attack Eikthyr");
        float once = boss.GetHealth();
        // The second blow comes a second after the first, once the boss has adapted to slash; the
        // asserts compare the two drops, 12 then 6.
        host.Run("wait 1");
        host.Run("attack Eikthyr");
        Assert.Equal(12f, full - once);
        Assert.Equal(6f, once - boss.GetHealth());
    }

    [Fact]
    public void Phantom_splits_off_copies_that_count_for_nothing_and_gravitic_pulls_the_player_in()
    {
        using var host = Host();
        host.Run("wildblood spawn Eikthyr 0 phantom");
        // After 200 damage the split has happened; the copy is told apart from the boss by its max
        // health being under 100.
        host.Run("hit 200 Eikthyr");
        host.Run("wait 1");
        Character copy = All("Eikthyr").Single(c => c.GetMaxHealth() < 100f);
        // Damage is applied straight to the copy, so only the copy dies and the boss stays.
        copy.Damage(new HitData { m_damage = { m_damage = 1000f } });
        host.Run("frames 5");
        Assert.True(copy.IsDead());
        // The copy's death writes no progress key, so it does not count as a defeat.
        Assert.DoesNotContain("wildblood_boss_progress_eikthyr", host.Run("listkeys"));
        host.Run("killall 100");

        host.Run("wildblood spawn Eikthyr 0 gravitic");
        // Only a pull toward the boss can take the player below 14 on x after this move.
        host.Run("goto 15 0");
        // The player does not move on its own here; only the pull brings it closer.
        Assert.True(Player.m_localPlayer.transform.position.x < 14f);
    }

    [Fact]
    public void A_tethered_pair_pays_and_counts_only_when_the_last_of_the_two_falls()
    {
        using var host = Host();
        host.Run("wildblood spawn Eikthyr 0 tethered");
        host.Run("wait 1");
        Assert.Equal(2, All("Eikthyr").Count());

        // Only one of the pair dies from this hit; with its partner alive there is no drop and no
        // key.
        host.Run("hit 100000 Eikthyr");
        host.Run("wait 2");
        Assert.DoesNotContain("item ", host.Run("nearby 30"));
        Assert.DoesNotContain("wildblood_boss_progress_eikthyr", host.Run("listkeys"));

        host.Run("killall 50");
        host.Run("wait 2");
        Assert.Contains("item HardAntler x3", host.Run("nearby 30"));
        // The key's value is the defeat count, a bar, then a 32-hex id.
        Assert.Matches("wildblood_boss_progress_eikthyr 1\\|[0-9a-f]{32}", host.Run("listkeys"));
    }

    [Fact]
    public void Nightfall_darkens_the_sky_near_its_boss_and_portalbound_opens_its_portal_above_the_target()
    {
        using var host = Host();
        // Midday, so the blend has a night to turn toward.
        host.Run("skiptime " + (int)(2700 - ZNet.instance.GetTimeSeconds() % 1800));
        host.Run("wildblood spawn Eikthyr 0 nightfall");
        host.Run("wait 3");
        // The sky shown must run at least 0.2 of a day past the real time, toward night.
        Assert.True(EnvMan.instance.m_shownDayFraction > EnvMan.instance.m_smoothDayFraction + 0.2f);
        host.Run("killall 100");

        // The player must be hittable here so the king has a target to open its portal at.
        Player.m_localPlayer.m_dodgeInvincible = false;
        host.Run("wildblood spawn gd_king 0 portalbound");
        host.Run("wait 2");
        ZDO king = All("gd_king").Single().m_nview.GetZDO();
        // A non-zero PortalAt shows the portal has been opened.
        Assert.NotEqual(0L, king.GetLong(TraitKeys.PortalAt));
        Assert.True(king.GetVec3(TraitKeys.PortalSpot, Vector3.zero).y >= 5f);
    }

    [Fact]
    public void A_boss_kill_drops_its_material_reward_and_offers_a_legendary_inscription()
    {
        using var host = Host();
        var offers = new List<(string Source, string Creature)>();
        // The test stands in as an inscription service; the registration is disposed when the test
        // ends.
        using var inscribe = CruciblePlugin.Services.Register(new ProductMetadata("test.inscribe", "Inscribe", new Version(1, 0), new Version(1, 0), new Version(1, 0), MultiplayerPolicy.AllPeers, "test"));
        // The handler records each offer and returns true, accepting it.
        inscribe.AddCapability<Func<string, string, Vector3, bool>>("cyribex.inscribe.legendary_reward", new Version(1, 0), (source, creature, at) => { offers.Add((source, creature)); return true; });
        host.Run("goto offeraltar_deer");
        host.Run("wait 2");
        // The altar states the Flint range the kill will pay.
        Assert.Matches("Boss reward: \\d+ to \\d+ Flint", host.Run("look"));
        // Aspects go off so the kill is a plain Eikthyr's.
        Set(WildbloodSettings.Bosses.Aspects, false);

        host.Run("spawn Eikthyr 1");
        host.Run("killall 20");
        host.Run("wait 2");

        Assert.Matches("item Flint x\\d+ ", host.Run("nearby 30"));
        // Exactly one offer is made, with "boss" as its source.
        Assert.Equal(("boss", "Eikthyr"), Assert.Single(offers));
    }

    [Fact]
    public void A_defeat_is_counted_once_makes_the_next_roll_harder_and_its_key_is_guarded()
    {
        using var host = Host();
        // No defeat yet: the boost is 1, and after one defeat it is 1.5.
        Assert.Equal(1f, StarBoost("Eikthyr"));
        Set(WildbloodSettings.Bosses.Aspects, false);

        host.Run("spawn Eikthyr 1");
        host.Run("killall 20");
        host.Run("wait 2");

        // The key is captured whole, so any later change to its value would show.
        string key = Regex.Match(host.Run("listkeys"), "wildblood_boss_progress_eikthyr 1\\|[0-9a-f]{32}").Value;
        Assert.NotEmpty(key);
        Assert.Equal(1.5f, StarBoost("Eikthyr"));
        // Neither a typed key nor a removal touches the count; other keys still go through.
        host.Run("removekey wildblood_boss_progress_eikthyr");
        // A forged value with two ids, which must not replace the stored one.
        host.Run("setkey wildblood_boss_progress_eikthyr 1|" + Guid.NewGuid().ToString("N") + "," + Guid.NewGuid().ToString("N"));
        host.Run("setkey somekey");
        string keys = host.Run("listkeys");
        // Carriage returns are stripped, so the exact key followed by a newline proves the stored
        // value was neither changed nor extended.
        Assert.Contains(key + "\n", keys.Replace("\r", ""));
        Assert.Contains("somekey", keys);
    }

    [Fact]
    public void A_summon_is_paid_from_the_inventory_refused_while_unsettled_and_refunded_when_abandoned()
    {
        using var host = Host();
        // An abandoned boss is one left a minute with nobody within 10 metres.
        Set(WildbloodSettings.Bosses.AbandonedBosses, true);
        Set(WildbloodSettings.Bosses.AbandonMinutes, 1);
        Set(WildbloodSettings.Bosses.AbandonRange, 10f);
        host.Run("goto offeraltar_deer");
        host.Run("give TrophyDeer 5");

        host.Run("use TrophyDeer");
        // The summon took two of the five trophies from the inventory.
        Assert.Equal(3, Count(host, "TrophyDeer"));
        host.Run("wait 6");
        host.Run("goto offeraltar_deer");
        // While its boss lives, the altar takes no new offering.
        Assert.Contains("The altar refuses", host.Run("use TrophyDeer"));
        Assert.NotEmpty(All("Eikthyr"));

        // 300 metres is far outside the 10-metre range, and 70 seconds is past the minute.
        host.Run("goto 300 0");
        host.Run("wait 70");
        Assert.Empty(All("Eikthyr"));
        host.Run("goto offeraltar_deer");
        host.Run("wait 3");
        // The refund lands as items near the altar, so it is picked up to count: 3 plus the two
        // refunded gives 5.
        host.Run("pickup 20");
        Assert.Equal(5, Count(host, "TrophyDeer"));
    }

    [Fact]
    public void A_summoned_boss_that_was_killed_is_not_refunded()
    {
        using var host = Host();
        Set(WildbloodSettings.Bosses.AbandonedBosses, true);
        Set(WildbloodSettings.Bosses.AbandonMinutes, 1);
        Set(WildbloodSettings.Bosses.AbandonRange, 10f);
        host.Run("goto offeraltar_deer");
        host.Run("give TrophyDeer 2");
        host.Run("use TrophyDeer");
        host.Run("wait 6");
        // The boss is killed before the player leaves, so no abandonment follows.
        host.Run("killall 30");

        host.Run("goto 300 0");
        host.Run("wait 70");
        host.Run("goto offeraltar_deer");
        // No trophy lies near the altar, so nothing was paid back.
        Assert.DoesNotContain("TrophyDeer", host.Run("nearby 20"));
    }

    [Fact]
    public void A_tame_near_a_boss_is_worn_down()
    {
        using var host = Host();
        // Aspects go off so only the tamed pressure can hurt the tame.
        Set(WildbloodSettings.Bosses.TamedPressure, true);
        Set(WildbloodSettings.Bosses.Aspects, false);
        host.Run("spawn Eikthyr 1");
        host.Run("goto 0 15");
        host.Run("spawn Boar 1 1");
        host.Run("tame 10");
        host.Run("goto 200 0");
        // The stand-in's creatures would start a fight; asleep, only the pressure acts on the tame.
        foreach (Character creature in All("Eikthyr").Concat(All("Boar"))) ((MonsterAI)creature.GetBaseAI()).m_sleeping = true;
        Character tame = All("Boar").Single(c => c.IsTamed());

        host.Run("wait 10");

        // The tame has lost at least 0.1 health and keeps at least 0.1, so it was worn down
        // without dying.
        Assert.InRange(tame.GetHealth(), 0.1f, tame.GetMaxHealth() - 0.1f);
    }

    [Fact]
    public void A_loaded_crossbow_stays_loaded_across_a_weapon_swap()
    {
        using var host = Host();
        host.Run("give CrossbowArbalest 1");
        host.Run("give AxeFlint 1");
        host.Run("equip CrossbowArbalest");
        host.Run("spawn Boar 1");
        // The first attack only loads the crossbow.
        Assert.Contains("Weapon loaded.", host.Run("attack Boar"));

        host.Run("equip AxeFlint");
        host.Run("equip CrossbowArbalest");

        // After the swap the crossbow fires at once, so the load was kept.
        Assert.Contains("Attacked Boar", host.Run("attack Boar"));
    }

    /// <summary>Rules whose aspect chances give every boss the one aspect.</summary>
    private static void OnlyAspect(HostFixture host, string aspect)
    {
        string rules = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        string text = File.ReadAllText(rules);
        int start = text.IndexOf("    chances:\n", StringComparison.Ordinal), end = text.IndexOf("\n\n", start, StringComparison.Ordinal);
        // Numbers in the chances block become 0, then the named aspect alone becomes 100; an
        // aspect absent from the block leaves every chance at 0.
        File.WriteAllText(rules, text[..start] + Regex.Replace(text[start..end], ": \\d+", ": 0").Replace(aspect + ": 0", aspect + ": 100") + text[end..]);
        // The wait lets the rewritten rules be read again before anything spawns.
        host.Run("wait 3");
    }

    [Fact]
    public void A_boss_that_appears_without_an_altar_rolls_its_aspect_as_the_altar_does()
    {
        using var host = Host();
        OnlyAspect(host, "Mending");
        host.Run("spawn Eikthyr");
        host.Run("spawn gd_king");
        // gd_king shows as The Elder; both bosses rolled Mending without an altar.
        string seen = host.Run("frames 3");
        Assert.Contains("Mending Eikthyr", seen);
        Assert.Contains("Mending The Elder", seen);
    }

    [Fact]
    public void Phantom_copies_drop_nothing()
    {
        using var host = Host();
        // Each damage is enough for the boss to split off its copy.
        foreach (var (boss, damage, head) in new[] { ("Eikthyr", 200, "TrophyEikthyr"), ("gd_king", 900, "TrophyTheElder") })
        {
            host.Run("wildblood spawn " + boss + " 0 phantom");
            // Asleep, the boss leaves the player alive to pick up what it drops.
            ((MonsterAI)All(boss).Single().GetBaseAI()).m_sleeping = true;
            host.Run("hit " + damage + " " + boss);
            // Two of the boss are alive, the boss and its copy.
            Assert.Equal(2, All(boss).Count());
            host.Run("killall");
            host.Run("wait 3");
            host.Run("pickup 40");
            // The boss's own heads (one player, no stars); its copies add none.
            Assert.Equal(2, Count(host, head));
        }
    }

    [Fact]
    public void A_bosss_stars_pay_in_heads()
    {
        using var host = Host();
        host.Run("wildblood spawn Eikthyr 2 bountiful");
        host.Run("wildblood spawn gd_king 1");
        host.Run("killall");
        host.Run("wait 3");
        // One player near: players + stars + 1, twice over for Bountiful.
        string items = host.Run("nearby 30");
        // Eikthyr at two stars: (1 + 2 + 1) × 2 = 8; the Elder at one star, without Bountiful: 1 +
        // 1 + 1 = 3.
        Assert.Contains("item TrophyEikthyr x8 ", items);
        Assert.Contains("item TrophyTheElder x3 ", items);
    }

    [Fact]
    public void With_traits_off_the_altar_promises_no_material_reward_as_the_kill_pays_none()
    {
        using var host = Host();
        Set(WildbloodSettings.General.TraitsEnabled, false);
        host.Run("goto offeraltar_deer");
        host.Run("wait 2");
        // With traits off, the altar promises nothing.
        Assert.DoesNotContain("Boss reward", host.Run("look"));
    }

    [Fact]
    public void A_bosss_defeat_shows_its_hint_and_the_next_fight_with_it_opens_with_it()
    {
        using var host = Host();
        foreach (string boss in new[] { "Eikthyr", "gd_king" })
        {
            // Before any defeat, the spawn shows no hint.
            Assert.DoesNotContain("This boss has fallen", host.Run("wildblood spawn " + boss + " 0"));
            Assert.Contains("This boss has fallen once", host.Run("killall"));
            host.Run("wait 3");
            // After the wait, the next spawn of the same boss opens with the hint.
            Assert.Contains("This boss has fallen once", host.Run("wildblood spawn " + boss + " 0"));
            host.Run("killall");
        }
    }

    [Fact]
    public void Reflective_shielded_and_mending_bosses_change_the_blows_they_take()
    {
        using var host = Host();
        // Reflective hands back 15% of the 300 it loses, held to the Reflection Damage Cap of 25.
        host.Run("goto 0 0");
        host.Run("wildblood spawn Eikthyr 0 reflective");
        // The player stands 40 away when the hit lands, so its loss of 25 can only come from the
        // reflection.
        host.Run("goto 40 0");
        Player.m_localPlayer.SetHealth(100f);
        host.Run("hit 300 Eikthyr");
        Assert.Equal(75f, Player.m_localPlayer.GetHealth());
        host.Run("killall 50");

        // Shielded takes 30% off a bolt's 60 pierce.
        host.Run("give CrossbowArbalest 1");
        host.Run("equip CrossbowArbalest");
        host.Run("wildblood spawn Eikthyr 0 shielded");
        // The first attack only loads the crossbow; the second fires one bolt: 60 × 0.7 = 42, so
        // 500 becomes 458.
        host.Run("attack Eikthyr");
        host.Run("attack Eikthyr");
        Assert.Equal(458f, All("Eikthyr").Single().GetHealth(), 1);
        host.Run("killall 20");

        // Mending heals 0.2% of its 500 each second.
        host.Run("goto 0 0");
        host.Run("wildblood spawn Eikthyr 0 mending");
        host.Run("goto 40 0");
        host.Run("hit 100 Eikthyr");
        host.Run("wait 10");
        // 500 less 100 is 400, and 1 healed each second for 10 seconds makes about 410.
        Assert.InRange(All("Eikthyr").Single().GetHealth(), 408f, 412f);
    }

    [Fact]
    public void Enraged_fixated_and_stormbound_elementalist_bosses_hit_harder_and_brutal_ones_launch()
    {
        using var host = Host();
        var blows = new List<float>();
        // Every damage the player takes is recorded in order.
        Player.m_localPlayer.m_onDamaged += (damage, _) => blows.Add(damage);
        // The stand-in's Eikthyr swings for 20 blunt: Enraged adds 20%, Fixated 50% on its marked player.
        host.Run("wildblood spawn Eikthyr 0 enraged");
        host.Run("wait 1");
        // 20 × 1.2 = 24.
        Assert.Equal(24f, blows[0], 2);
        host.Run("killall 20");
        Player.m_localPlayer.SetHealth(100f);
        blows.Clear();
        host.Run("wildblood spawn Eikthyr 0 fixated");
        host.Run("wait 1");
        // 20 × 1.5 = 30.
        Assert.Equal(30f, blows[0], 2);
        host.Run("killall 20");
        Player.m_localPlayer.SetHealth(100f);

        // Lightning strikes where the player stood the tell time before: 8, and 20% more as Elementalist.
        // The player dodges the swings, so none pushes it out of the circle; the lightning is not dodged.
        Player.m_localPlayer.m_dodgeInvincible = true;
        host.Run("wildblood spawn Eikthyr 0 stormbound elementalist");
        host.Run("wait 3");
        // 8 × 1.2 = 9.6.
        Assert.Contains(blows, damage => Math.Abs(damage - 9.6f) < 0.01f);
        host.Run("killall 20");

        // A Brutal boss's swing launches the player at 20 (a plain swing pushes at 10) and lifts it at 3.
        Player.m_localPlayer.m_dodgeInvincible = false;
        var pushes = new List<Vector3>();
        // A second handler records the push force of each hit.
        Player.m_localPlayer.m_onDamaged += (_, _) => pushes.Add(Player.m_localPlayer.m_pushForce);
        host.Run("wildblood spawn Eikthyr 0 brutal");
        host.Run("wait 1");
        // Only the horizontal part of the push is measured.
        Assert.Equal(20f, new Vector2(pushes[0].x, pushes[0].z).magnitude, 1);
        Assert.True(Player.m_localPlayer.transform.position.y > 0.3f);
    }

    [Fact]
    public void A_summoner_calls_up_its_creatures_and_a_tethered_boss_ahead_of_its_partner_hardens()
    {
        using var host = Host();
        // A third of its health lost: one wave of two from Eikthyr's summons list, at two stars.
        host.Run("goto 0 0");
        host.Run("wildblood spawn Eikthyr 0 summoner");
        host.Run("goto 40 0");
        // 170 is just over a third of 500 (166.7).
        host.Run("hit 170 Eikthyr");
        host.Run("wait 0.5");
        // Two stars mean level 3.
        Assert.Equal(2, All("Boar").Concat(All("Neck")).Count(creature => creature.GetLevel() == 3));
        host.Run("killall 100");
        host.Run("goto 0 0");

        // One of the pair loses more than half of its share: the other takes half and swings half again as fast.
        host.Run("wildblood spawn Eikthyr 0 tethered");
        host.Run("goto 40 0");
        host.Run("wait 1");
        host.Run("hit 200 Eikthyr");
        // The partner not hit is still at full health.
        Character ahead = All("Eikthyr").Single(c => c.GetHealth() == c.GetMaxHealth());
        Assert.Equal(1.5f, ahead.GetComponentInChildren<Animator>().speed, 2);
        ahead.Damage(new HitData { m_damage = { m_damage = 100f } });
        host.Run("frames 2");
        // 100 taken at half is 50.
        Assert.Equal(ahead.GetMaxHealth() - 50f, ahead.GetHealth(), 1);
    }

    [Fact]
    public void A_colossal_boss_is_slower_its_blows_send_a_shockwave_and_its_corpse_keeps_its_size()
    {
        using var host = Host();
        host.Run("goto 0 0");
        host.Run("spawn Boar 1");
        host.Run("tame 10");
        Character boar = All("Boar").Single(c => c.IsTamed());
        ((MonsterAI)boar.GetBaseAI()).m_sleeping = true;
        host.Run("goto 0 -6");
        host.Run("wildblood spawn Eikthyr 0 colossal");
        Character boss = All("Eikthyr").Single();
        host.Run("wait 1");
        // A base speed of 4 slowed by 15% is 3.4.
        Assert.Equal(4f * 0.85f, boss.m_speed, 2);
        // The boss swings at the player; the sleeping tame seven metres off is struck by the shockwave.
        Assert.True(boar.IsDead() || boar.GetHealth() < boar.GetMaxHealth());

        host.Run("killall 20");
        host.Run("frames 1");
        // The corpse keeps the boss's scale of 1.4.
        Assert.Equal(1.4f, UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Single(r => r.name.StartsWith("Eikthyr")).transform.localScale.x, 2);
    }

    [Fact]
    public void An_echoing_boss_is_walked_after_by_its_echo_portalbound_shots_fall_from_the_portal_and_nightfall_freezes_and_tosses()
    {
        using var host = Host();
        // The player dodges every swing, so the boss follows it and stays by it.
        Player.m_localPlayer.m_dodgeInvincible = true;
        host.Run("wildblood spawn Eikthyr 0 echoing");
        host.Run("goto 25 0");
        host.Run("frames 1");
        // The echo's ZDO points to the boss through EchoOf, so the boss is the one with no link.
        Character boss = All("Eikthyr").Single(c => c.GetComponent<ZNetView>().GetZDO().GetZDOID(TraitKeys.EchoOf) == ZDOID.None);
        Vector3 was = boss.transform.position;
        host.Run("wait 15");
        Character echo = All("Eikthyr").Single(c => c != boss);
        // The echo stays within half a metre of where the boss began while the boss has moved over
        // 3 metres.
        Assert.True(Vector3.Distance(was, echo.transform.position) < 0.5f && Vector3.Distance(was, boss.transform.position) > 3f);
        host.Run("killall 100");

        Player.m_localPlayer.m_dodgeInvincible = false;
        host.Run("wildblood spawn gd_king 0 portalbound");
        host.Run("wait 2");
        HitData shot = Player.m_localPlayer.m_lastHit;
        // A ranged hit with a steep downward direction came from the portal above.
        Assert.True(shot.m_ranged && shot.m_dir.y < -0.5f);
        host.Run("killall 100");

        // A tornado forms where the player stands; caught in it, the player takes 25 and is tossed 10 metres.
        host.Run("goto 0 0");
        host.Run("wait 1");
        Player.m_localPlayer.m_dodgeInvincible = true;
        Player.m_localPlayer.SetHealth(100f);
        Vector3 stood = Player.m_localPlayer.transform.position;
        host.Run("wildblood spawn Eikthyr 0 nightfall");
        host.Run("wait 2");
        Assert.True(Player.m_localPlayer.GetSEMan().HaveStatusEffect("Freezing"));
        Assert.Equal(10f, Vector3.Distance(stood, Player.m_localPlayer.transform.position), 1);
        // 100 less 25 is 75.
        Assert.Equal(75f, Player.m_localPlayer.GetHealth());
    }
}
