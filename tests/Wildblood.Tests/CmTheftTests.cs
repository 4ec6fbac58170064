/*
 * Drives the plug-in end to end through a host session, with the game worked by console lines and
 * checked through their printed output. Each test opens with Start, which switches creature
 * commands on and modifier rolls off, applies any rules.yml edits, stops spawns and kills the
 * creatures near the start. Settings change through their boxed entry values, and rules change by
 * rewriting rules.yml and waiting. Logged captures what the plug-in writes to the console
 * meanwhile. The raid and theft tests build a raid chest in the scene and reach non-public members
 * by reflection to set up journal states.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Wildblood.Host;
using Xunit;
using ZalraRia.Wildblood.Config;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>
/// Creature modifiers, karma and enforcers, spawn blocking and retargeting, paid raids
/// and thieving, through the host.
/// </summary>
[Collection("Host")]
public class CmTheftTests
{
    /// <summary>
    /// The value is stored as an object, so T must be the entry's own value type; the typed setting
    /// only selects the entry.
    /// </summary>
    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings.Entry(setting).BoxedValue = value;

    /// <param name="rules">Edits of rules.yml made before the start's creatures are killed.</param>
    private static HostFixture Start(params (string From, string To)[] rules)
    {
        var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        // No modifier rolls: a creature carries only the modifiers a test names.
        Set(WildbloodSettings.Traits.CreatureModifiers, ZalraRia.Wildblood.Traits.ModifierCap.Off);
        // Rules are edited before the creatures are killed, so a creature cleared below was made
        // under the edited rules.
        foreach ((string from, string to) in rules) EditRules(host, from, to);
        host.Run("spawns off");
        // The boar spawner near the start makes its boar within its first seconds.
        host.Run("wait 3");
        // This comes after the wait so that the boar the start's spawner makes is among those
        // killed.
        host.Run("killall 200");
        return host;
    }

    private static void EditRules(HostFixture host, string from, string to)
    {
        // The path lies under the fixture's scratch root, so each test edits its own copy of
        // rules.yml.
        string path = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        string text = File.ReadAllText(path);
        // A missing text fails here rather than leaving the rules silently unchanged; Replace
        // changes every occurrence of it.
        Assert.Contains(from, text);
        File.WriteAllText(path, text.Replace(from, to));
        // The wait gives the plug-in time to read the changed file, and what it logs then falls
        // inside a surrounding Logged call.
        host.Run("wait 3");
    }

    /// <summary>What the plug-in logs while the action runs (the loader's log goes to the console).</summary>
    private static string Logged(Action action)
    {
        var log = new StringWriter();
        TextWriter was = System.Console.Out;
        // The synchronized wrapper lets writes from any thread reach the shared writer one at a
        // time.
        System.Console.SetOut(TextWriter.Synchronized(log));
        try { action(); }
        finally { System.Console.SetOut(was); }
        return log.ToString();
    }

    /// <summary>
    /// Names are matched by prefix, so copies named after their prefab still count; First throws
    /// when no living one is found.
    /// </summary>
    private static Character Nearest(string prefab) => Character.GetAllCharacters()
        .Where(c => c.name.StartsWith(prefab, StringComparison.Ordinal) && !c.IsDead())
        .OrderBy(c => Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).First();

    [Fact]
    public void Karma_from_a_kill_calls_the_enforcer_the_rules_name_and_its_modifier_acts()
    {
        // The enforcer block names no modifiers, so modifier power's Enforcer scope gives them. No
        // Omen calls an enforcer early, whose cooldown would hold this one back.
        using var host = Start(
            ("  prefab: Troll       # What comes where no biome block names an enforcer.\n" +
                "  modifiers:          # As in modifier power; [] gives Enforcers none.\n    enraged: 100, 0.15\n    armored: 100, 0.3\n    swift: 100, 0.4\n",
                "  prefab: Greydwarf\n"),
            ("  Enforcer:\n    enraged: 100, 0.15\n    armored: 100, 0.3\n    swift: 100, 0.4\n", "  Enforcer:\n    undodgeable: 100, 0.25\n"),
            ("    omen: 5, 0.5\n", "    omen: 0, 0.5\n"));
        // After the rule edits the enforcer is a Greydwarf carrying only Undodgeable. Karma 29.5
        // plus the boar kill's Karma calls it, after which Karma reads 0.
        host.Run("wildblood karma 29.5");
        // A wild boar: a console spawn earns no Karma.
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(0f, 0f, 3f), Quaternion.identity);

        Assert.Contains("[notice com.cyribex.wildblood]", host.Run("hit 1000 Boar"));
        host.Run("wait 2");
        Assert.Contains("Karma 0", host.Run("wildblood karma"));
        // Inspect names the Greydwarf, then lists Undodgeable indented by two spaces on a later
        // line.
        Assert.Matches(@"\(Greydwarf\)(.*\n)*  Undodgeable\r?\n", host.Run("wildblood inspect"));
        // A dodging player is hit only by what cannot be dodged.
        Player.m_localPlayer.m_dodgeInvincible = true;
        // While dodge invincibility is set, any health lost in these four seconds came from a blow
        // that cannot be dodged.
        host.Run("wait 4");
        Assert.True(Player.m_localPlayer.GetHealth() < Player.m_localPlayer.GetMaxHealth());
    }

    [Fact]
    public void Karma_is_saved_in_the_worlds_pressure_file_and_read_again_after_a_restart()
    {
        using var host = Start();
        host.Run("wildblood karma 25.5");
        // Stopping the session writes the world's .karma file, which must then be the only one.
        host.Session.Stop();
        string file = Directory.GetFiles(Path.Combine(host.Root, "BepInEx", "config", "Meadworks", "wildblood", "worlds"), "*.karma").Single();
        // The saved line starts with 0 0 and holds the 25.5 with its decimals.
        Assert.Matches(@"\n0 0 25\.\d+ ", File.ReadAllText(file));

        // A new session on the same root reads the file; the printed Karma drops the fraction, 25
        // at level 2.
        HostSession again = HostSession.Start(host.Root);
        try { Assert.Contains("Karma 25 · level 2", again.Run("wildblood karma")); }
        finally { again.Stop(); }
    }

    [Theory]
    [InlineData("    undodgeable: 42, 0.25\n", "    undodgable: 42, 0.25\n", "unknown modifier 'undodgable' in Global.")]
    [InlineData("    undodgeable: 42, 0.25\n", "    undodgeable: 42, x\n", "undodgeable damageReduction must be a number, not 'x'.")]
    [InlineData("  Enforcer:\n    enraged: 100", "  Elite:\n    enraged: 100", "modifier power supports Global, Boss and Enforcer.")]
    [InlineData("  perKill: 1          # Karma one kill adds.", "  perKill: -1", "karma and enforcers: Invalid Karma or Enforcer rules; previous settings retained.")]
    [InlineData("  cooldown: 600 ", "  bogus: 3\n  cooldown: 600 ", "unknown field 'bogus' in karma.")]
    [InlineData("enforcers:\n", "Enforcer:\n  prefab: Boar\nenforcers:\n", "Duplicate pressure scope after Enforcer alias resolution.")]
    public void A_faulty_modifier_or_karma_section_is_named_and_the_last_good_rules_stay(string from, string to, string error)
    {
        using var host = Start();
        // A good rule set with chance 42 comes first; after each faulty edit, effects must still
        // show 42%, proving the last good rules stayed.
        EditRules(host, "    undodgeable: 5, 0.25\n", "    undodgeable: 42, 0.25\n");

        // Only the log written while the faulty edit is applied is searched for the row's error
        // text.
        Assert.Contains(error, Logged(() => EditRules(host, from, to)));
        Assert.Contains("Undodgeable (undodgeable): chance 42%", host.Run("wildblood effects"));
    }

    [Fact]
    public void No_natural_spawn_comes_near_a_living_boss_while_the_setting_blocks_it()
    {
        using var host = Start();
        // A 100 chance on every spawner makes natural spawns come within the 20 seconds unless
        // something blocks them.
        foreach (SpawnSystem.SpawnData entry in SpawnSystem.instance.m_spawners) entry.m_spawnChance = 100f;
        Set(WildbloodSettings.Bosses.Aspects, false);
        host.Run("spawn Eikthyr");
        // Out of the boss's sight, inside its sectors.
        host.Run("goto 60 0");
        host.Run("spawns on");

        host.Run("wait 20");
        // Only lines with " lvl " are creatures, and the one allowed is the boss.
        Assert.Equal(new[] { "Eikthyr" }, host.Run("nearby 200").Split('\n').Where(line => line.Contains(" lvl ")).Select(line => line.Split(' ')[0]));
        Set(WildbloodSettings.Bosses.BlockSpawnsNearBoss, false);
        host.Run("wait 20");
        // With blocking off, wildlife must appear within the next 20 seconds.
        Assert.Contains(host.Run("nearby 200").Split('\n'), line => line.StartsWith("Boar") || line.StartsWith("Deer") || line.StartsWith("Neck"));
    }

    [Fact]
    public void A_hunting_creature_turns_to_another_player_by_the_switch_settings()
    {
        using var host = Start();
        GameObject other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(10f, 0f, 0f), Quaternion.identity);
        // A second player with its own ID, ten metres away, gives the creature another target.
        other.GetComponent<Player>().SetPlayerID(77L, "Other");
        host.Run("wildblood spawn Greydwarf 0");
        MonsterAI ai = Nearest("Greydwarf").GetComponent<MonsterAI>();

        host.Run("wait 3");
        // Before switching is enabled, the creature hunts the local player.
        Assert.Same(Player.m_localPlayer, ai.m_targetCreature);
        Set(WildbloodSettings.AI.Enabled, true);
        Set(WildbloodSettings.AI.Chance, 100);
        // Chance 100 with a two-second interval makes a switch certain within the five-second
        // wait.
        Set(WildbloodSettings.AI.Interval, 2f);
        host.Run("wait 5");
        Assert.Same(other.GetComponent<Player>(), ai.m_targetCreature);
    }

    /// <summary>
    /// The raid chest's own bundle is not shipped, so a test stands a copy of the stock chest under
    /// the raid chest's name in the scene (not in the mods' prefab registry, which would read as the
    /// chest's source mod being installed) and builds it.
    /// </summary>
    private static void BuildRaidChest(HostFixture host, int coins)
    {
        var holder = new GameObject("raid chest holder");
        // The copy is made under an inactive holder, so it stays out of play and serves only as a
        // template for building.
        holder.SetActive(false);
        GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest"), holder.transform);
        chest.name = "mw_raid_chest";
        // Registered with the scene, the template lets the build command find the raid chest by
        // name.
        ZNetScene.instance.AddPrefab(chest);
        Assert.Contains("Built mw_raid_chest", host.Run("build mw_raid_chest"));
        host.Run("give Coins " + coins);
        // The coins go from the player into the built chest, which then holds the stake to offer.
        host.Run("store Coins " + coins);
    }

    [Fact]
    public void A_paid_raid_holds_its_stake_in_the_chest_and_pays_it_out_when_won()
    {
        using var host = Start();
        BuildRaidChest(host, 100);

        Assert.Matches("Raid [0-9a-f]{8} requested.", host.Run("wildblood_raid start 60"));
        // Of the 100 coins, 60 are held for the raid, so only 40 can be taken back.
        Assert.Contains("Took Coins x40", host.Run("take Coins 100"));
        Assert.Contains("started.", host.Run("wait 21"));
        Assert.Contains(host.Run("nearby 30").Split('\n'), line => line.StartsWith("Neck"));
        // Both outputs are joined, since the Won line may come with the kill or within the wait
        // after it.
        Assert.Contains("Raid stopped: Won", host.Run("killall 100") + host.Run("wait 2"));
        // Paid out at the chest, next to the player: 40 taken back and the 60 staked.
        host.Run("pickup 10");
        // 40 taken back plus 60 paid out gives 100.
        Assert.Contains("Coins x100", host.Run("inventory"));
    }

    [Fact]
    public void A_raid_with_no_raiders_to_send_releases_its_stake_and_one_without_a_chest_is_not_started()
    {
        using var host = Start();
        Assert.Contains("Stand near a raid chest to start a raid.", host.Run("wildblood_raid start 60"));
        // No creature spawns in the mountains here.
        host.Run("goto 3500 0");
        BuildRaidChest(host, 50);
        // A stake of 60 is refused where the chest holds 50.
        Assert.Contains("Raid refused: Rejected", host.Run("wildblood_raid start 60"));

        host.Run("wildblood_raid start 50");
        // No creature can be sent out here, so the raid stops and lets its 50 coins go, and they
        // are picked up next.
        Assert.Contains("Raid stopped: Stopped", host.Run("wait 21"));
        host.Run("pickup 10");
        Assert.Contains("Coins x50", host.Run("inventory"));

        // The game stops after the chest prepared a stake and before the raid's authority took it:
        // the chest's journal is kept as it was then, and once opened again the chest lets the stake
        // go and takes a new raid.
        host.Run("store Coins 50");
        var admission = typeof(WildbloodPlugin).Assembly.GetType("ZalraRia.Wildblood.Runtime.NativeRaidAdmission")!;
        MethodInfo Hidden(string name) => admission.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        Container chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => Utils.GetPrefabName(c.gameObject) == "mw_raid_chest");
        // Owner's second parameter is an out value: Invoke writes it back into owned[1], and it
        // then names the journal file and goes into Plan.
        object[] owned = { chest, null };
        object owner = Hidden("Owner").Invoke(null, owned)!;
        object plan = Hidden("Plan").Invoke(null, new object[] { Player.m_localPlayer, chest, owned[1], 0, 50, Guid.NewGuid().ToString("N") })!;
        // Prepare records the plan in the chest's journal, so the .wal file exists from here on.
        owner.GetType().GetMethod("Prepare", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, new[] { plan });
        string journal = Directory.GetFiles(host.Root, owned[1] + ".wal", SearchOption.AllDirectories).Single();
        byte[] atStop = File.ReadAllBytes(journal);
        Hidden("Close").Invoke(null, null);
        // The bytes saved before Close are written back, so the journal reads as it did when the
        // game stopped mid-raid.
        File.WriteAllBytes(journal, atStop);
        // A new request being taken shows the chest let the prepared stake go on reopening.
        Assert.Matches("Raid [0-9a-f]{8} requested.", host.Run("wildblood_raid start 50"));
    }

    [Fact]
    public void A_thief_takes_an_item_into_its_pouch_and_drops_it_when_killed()
    {
        using var host = Start();
        host.Run("give Stone 10");
        host.Run("wildblood spawn Greydwarf 0 Thieving");
        host.Run("wait 3");
        // Within three seconds the thief has taken the stone, yet nothing is left waiting, since
        // the pouch holds it.
        Assert.DoesNotContain("Stone", host.Run("inventory"));
        Assert.Contains("No stolen items are waiting.", host.Run("wildblood theft status"));

        host.Run("hit 1000 Greydwarf");
        host.Run("wait 2");
        // The pouch lands at the player's feet, so it may be picked up at once.
        host.Run("pickup 10");
        Assert.Contains("Stone x10", host.Run("inventory"));
    }

    /// <summary>
    /// A thief owned by another peer that never answers: the player's debit stays open in the
    /// journal until an owner answers.
    /// </summary>
    private static void StealUnanswered(HostFixture host)
    {
        host.Run("wildblood spawn Greydwarf 0 Thieving");
        Character thief = Nearest("Greydwarf");
        // Another peer's ID as owner leaves the theft waiting for an answer that never comes.
        thief.m_nview.GetZDO().SetOwner(999L);
        host.Run("give Stone 10");
        var hit = new HitData { m_dodgeable = true };
        hit.m_damage.m_blunt = 5f;
        hit.SetAttacker(thief);
        // A direct hit with the thief as attacker makes the theft at once instead of waiting for
        // it to attack.
        Player.m_localPlayer.Damage(hit);
        Assert.DoesNotContain("Stone", host.Run("inventory"));
        // The open debit is listed by its eight-character ID as entry 1 with an unknown outcome.
        Assert.Matches("[0-9a-f]{8} #1: unknown", host.Run("wildblood theft status"));
    }

    [Fact]
    public void An_unanswered_theft_stays_open_until_recover_reaches_the_thiefs_owner()
    {
        using var host = Start();
        StealUnanswered(host);
        // The owner is asked once but does not answer, so the entry stays unknown.
        Assert.Contains("Recovery: 1 asked, 0 quiet, 0 unavailable.", host.Run("wildblood theft recover"));
        Assert.Contains("#1: unknown", host.Run("wildblood theft status"));

        // The other peer left; this one owns the thief now, and it never got the item.
        host.Run("goto 60 0");
        // Taking the thief's ownership for this session lets the next recover settle the theft
        // locally and give the stone back.
        Nearest("Greydwarf").m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        host.Run("wildblood theft recover");
        Assert.Contains("No stolen items are waiting.", host.Run("wildblood theft status"));
        Assert.Contains("Stone x10", host.Run("inventory"));
    }

    [Fact]
    public void An_open_theft_journal_survives_a_restart_and_is_recovered_on_load()
    {
        using var host = Start();
        StealUnanswered(host);
        host.Run("goto 60 0");
        host.Session.Stop();
        // The stop leaves exactly one intent.bin holding the open theft.
        Assert.Single(Directory.GetFiles(Path.Combine(host.Root, "BepInEx", "Wildblood.transactions"), "intent.bin", SearchOption.AllDirectories));

        HostSession again = HostSession.Start(host.Root);
        try
        {
            // Recovery at load returns the stone before any recover command runs.
            Assert.Contains("Stone x10", again.Run("inventory"));
            Assert.Contains("No stolen items are waiting.", again.Run("wildblood theft status"));
        }
        finally { again.Stop(); }
    }

    [Fact]
    public void Creatures_that_appear_where_karma_has_a_level_gain_it_and_console_spawns_earn_no_karma()
    {
        using var host = Start();
        host.Run("wildblood karma 25.5");
        host.Run("spawn Deer 5");
        host.Run("wait 1");
        // Karma level 2: each Deer has those two stars at least (level 3).
        Assert.Equal(5, host.Run("nearby 20").Split('\n').Count(line => Regex.IsMatch(line, "^Deer lvl [3-9] ")));

        host.Run("killall 50");
        // Killing the five console-spawned deer leaves the Karma at its truncated 25.
        Assert.Contains("Karma 25 · level 2", host.Run("wildblood karma"));
    }

    [Fact]
    public void A_faulty_karma_or_modifier_line_is_named_by_its_line_in_rules_yml()
    {
        using var host = Start();
        string logged = Logged(() =>
        {
            EditRules(host, "    undodgeable: 5, 0.25\n", "    undodgeable: 5, x\n");
            EditRules(host, "  cooldown: 600 ", "  bogus: 3\n  cooldown: 600 ");
        });
        string[] lines = File.ReadAllLines(Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml"));
        Assert.Contains("line " + (Array.IndexOf(lines, "    undodgeable: 5, x") + 1) + ": undodgeable damageReduction must be", logged);
        Assert.Contains("line " + (Array.IndexOf(lines, "  bogus: 3") + 1) + ": unknown field 'bogus' in karma.", logged);
    }

    /// <summary>A Greydwarf beside the player carrying only the named modifiers.</summary>
    private static Character Carrier(HostFixture host, string modifiers)
    {
        // The previous carrier is killed and two seconds pass, so Nearest cannot find it instead
        // of the new one.
        host.Run("killall 200");
        host.Run("wait 2");
        // The player stands at the origin, so the new carrier spawns beside them and attacks.
        host.Run("goto 0 0");
        host.Run("wildblood spawn Greydwarf 0 " + modifiers);
        return Nearest("Greydwarf");
    }

    [Fact]
    public void Offense_modifiers_change_the_blows_a_creature_deals()
    {
        using var host = Start();
        Player player = Player.m_localPlayer;
        Carrier(host, "mod:fire");
        host.Run("wait 1.5");
        // Two fire damage in the last hit comes from the fire modifier alone, since no other
        // modifier was rolled.
        Assert.Equal(2f, player.m_lastHit.m_damage.m_fire, 3);

        // Dodging all along (Left Alt), the player is still hit, by damageReduction less.
        Carrier(host, "mod:undodgeable");
        host.Run("press LeftAlt");
        // The last hit is cleared after dodging has begun, so the one checked was taken while
        // dodging.
        player.m_lastHit = null;
        for (int i = 0; i < 8; i++) host.Run("press LeftAlt");
        // The 7.5 left from 10 matches the 0.25 damageReduction the rules give undodgeable.
        Assert.Equal(7.5f, player.m_lastHit.m_damage.m_blunt, 3);
    }

    [Fact]
    public void Defense_modifiers_change_what_a_creature_takes_and_reflection_is_capped()
    {
        // Chance and fraction are both raised to 1, so every hit is reflected in full up to the
        // cap.
        using var host = Start(("    reflection: 5, 0.1, 0.5\n", "    reflection: 5, 1, 1\n"));
        Carrier(host, "mod:armored");
        // Armored's 0.3 reduction turns the hit of 10 into 7, leaving 33 of 40.
        Assert.Contains("hp 33/40", host.Run("hit 10 Greydwarf"));
        Carrier(host, "mod:deathward");
        Assert.Contains("hp 8/40", host.Run("hit 1000 Greydwarf"));
        Carrier(host, "mod:reflection");
        // The player moves away, so the last hit they take is the reflected one and not the
        // creature's blow.
        host.Run("goto 0 40");
        host.Run("hit 30 Greydwarf");
        // A full reflection of 30 would return 30; 25 shows the cap.
        Assert.Equal(25f, Player.m_localPlayer.m_lastHit.m_damage.m_damage);
    }

    [Fact]
    public void Affliction_modifiers_leave_their_status_on_the_player_they_hurt()
    {
        // The third value of each affliction is raised from 0.5 to 1.
        using var host = Start(("    exposed: 5, 0.2, 0.5, 5\n", "    exposed: 5, 0.2, 1, 5\n"),
            ("    weakened: 5, 0.2, 0.5, 5\n", "    weakened: 5, 0.2, 1, 5\n"));
        Carrier(host, "mod:exposed");
        host.Run("wait 2.5");
        Assert.Equal(12f, Player.m_localPlayer.m_lastHit.m_damage.m_blunt, 3);
        Carrier(host, "mod:weakened");
        host.Run("wait 1.5");
        // A weakened player's hit of 10 takes only 8 from the creature.
        Assert.Contains("hp 32/40", host.Run("hit 10 Greydwarf"));
    }

    [Fact]
    public void Regenerating_and_vampiric_creatures_heal()
    {
        using var host = Start();
        Player player = Player.m_localPlayer;
        Character creature = Carrier(host, "mod:regenerating mod:vampiric");
        host.Run("goto 0 40");
        host.Run("hit 30 Greydwarf");
        host.Run("wait 4");
        // The range allows for the regeneration gained during the four seconds after the hit.
        Assert.InRange(creature.GetHealth(), 11f, 12f);

        host.Run("goto 0 0");
        float had = creature.GetHealth(), health = player.GetHealth();
        host.Run("wait 2");
        float lost = health - player.GetHealth();
        Assert.True(lost > 0f);
        // Vampiric healing is 0.3 of what the player lost, and up to one point more is allowed for
        // regeneration.
        Assert.InRange(creature.GetHealth() - had - 0.3f * lost, 0f, 1f);
    }

    [Fact]
    public void A_hurt_blamer_flees_and_raises_its_sectors_karma()
    {
        using var host = Start();
        Character creature = Carrier(host, "mod:blamer");
        // Reads the first whole number after "Karma " in the command output.
        int Karma() => int.Parse(System.Text.RegularExpressions.Regex.Match(host.Run("wildblood karma"), @"Karma (\d+)").Groups[1].Value);
        int had = Karma();
        host.Run("hit 15 Greydwarf");
        host.Run("wait 4");
        Assert.True(Vector3.Distance(creature.transform.position, Player.m_localPlayer.transform.position) > 10f);
        // The hurt blamer has moved more than ten metres away and the sector's Karma has risen by
        // at least 2.
        Assert.True(Karma() >= had + 2);
    }
}
