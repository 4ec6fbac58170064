using System;
using System.IO;
using System.Linq;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Luck;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>Star loot, seasonal meat and wood, and luck, through the host.</summary>
[Collection("Host")]
public class LootAndLuckTests
{
    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings.Entry(setting).BoxedValue = value;

    /// <summary>How many of the item lie in the world.</summary>
    private static int Dropped(string item) =>
        ItemDrop.s_instances.Where(i => i && Utils.GetPrefabName(i.gameObject) == item).Sum(i => i.m_itemData.m_stack);

    /// <summary>Picks up what lies around, then spawns the creature with its stars, kills it and counts the item it dropped.</summary>
    private static int Kill(HostFixture host, string prefab, int stars, string item)
    {
        host.Run("pickup 30");
        host.Run("wildblood spawn " + prefab + " " + stars);
        host.Run("killall 10");
        return Dropped(item);
    }

    [Fact]
    public void A_starred_kill_rolls_its_table_again_per_star_by_the_loot_settings_and_trophies_only_when_multiplied()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        Set(WildbloodSettings.Traits.CreatureModifiers, ZalraRia.Wildblood.Traits.ModifierCap.Off);
        host.Run("spawns off");
        var trophy = ZNetScene.instance.GetPrefab("Deer").GetComponent<CharacterDrop>().m_drops.Single(d => d.m_prefab.name == "TrophyDeer");
        trophy.m_chance = 1f;

        // The hen's one meat, then one more roll per star; the game's level 4 would give 8.
        Assert.Equal(4, Kill(host, "Hen", 3, "RawMeat"));
        Assert.Equal(1, Kill(host, "Deer", 2, "TrophyDeer"));
        Set(WildbloodSettings.Loot.MaxExtraRolls, 1);
        Set(WildbloodSettings.Loot.MultiplyTrophies, true);
        host.Run("wait 3");
        Assert.Equal(2, Kill(host, "Hen", 3, "RawMeat"));
        Assert.Equal(2, Kill(host, "Deer", 2, "TrophyDeer"));
    }

    [Fact]
    public void A_creature_rule_takes_out_its_overridden_row_and_rolls_its_extra_row_once_per_star()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        string rules = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        File.WriteAllText(rules, File.ReadAllText(rules).Replace("creatures:\n",
            "creatures:\n  - match: Hen\n    drop overrides:\n      - item: RawMeat\n        remove: true\n" +
            "    extra drops:\n      - item: Coins\n        chance: 100\n        amount: [2, 2]\n        per star: true\n"));
        host.Run("spawns off");
        host.Run("wait 3");

        host.Run("wildblood spawn Hen 3");
        host.Run("killall 10");

        Assert.Equal(0, Dropped("RawMeat"));
        Assert.Equal(6, Dropped("Coins"));
    }

    [Fact]
    public void Published_season_rates_scale_creature_meat_and_felled_wood()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        using var seasons = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata("test.seasons", "Seasons",
            new Version(1, 0), new Version(1, 0), new Version(1, 0), MultiplayerPolicy.AllPeers, "Test"));
        seasons.AddCapability<Func<string>>(SeasonDrops.Id, SeasonDrops.Version, () => "effects=1;season=3;day=2;length=10;meat=3;wood=3");
        host.Run("spawns off");
        host.Run("wait 1");

        Assert.Equal(3, Kill(host, "Hen", 0, "RawMeat"));
        host.Run("pickup 30");
        host.Run("spawn beech_log");
        var log = UnityEngine.Object.FindObjectsByType<TreeLog>(UnityEngine.FindObjectsSortMode.None)
            .OrderBy(l => UnityEngine.Vector3.Distance(l.transform.position, Player.m_localPlayer.transform.position)).First();
        var chop = new HitData();
        chop.m_damage.m_chop = 1000f;
        log.Damage(chop);
        host.Run("frames 2");
        // The log drops 3 or 4 wood, three times over.
        Assert.Contains(Dropped("Wood"), new[] { 9, 12 });
    }

    [Fact]
    public void Pity_counters_credit_a_tames_kill_to_its_player_survive_a_reload_and_tip_the_rare_drop_on_the_counted_kill()
    {
        using var host = new HostFixture();
        // The game's levels, so every neck is level 1 and each miss counts one.
        Set(WildbloodSettings.General.StarsEnabled, false);
        // No modifier rolls: a Deathward neck would outlive its blow.
        Set(WildbloodSettings.Traits.CreatureModifiers, ZalraRia.Wildblood.Traits.ModifierCap.Off);
        host.Run("spawns off");
        string key = LuckCodec.StorageKey(ZNet.instance.GetWorldUID());
        host.Run("spawn Boar 1 1");
        host.Run("tame 10");
        // The tame takes on the neck at once; the player strikes no blow.
        host.Run("spawn Neck 1 1");
        host.Run("frames 20");
        Assert.DoesNotContain(Character.GetAllCharacters(), c => Utils.GetPrefabName(c.gameObject) == "Neck" && !c.IsDead());

        Assert.True(Player.m_localPlayer.m_customData.TryGetValue(key, out string counted));
        Assert.True(LuckCodec.Parse(counted).TryGet("TrophyNeck", out var row));
        host.Session.Reload();
        Assert.Equal(counted, Player.m_localPlayer.m_customData[key]);
        // The stored counter falls by one a miss and the drop comes once it reaches one; the tame
        // or the player kills each neck.
        for (int kill = 1; kill <= Math.Max(1, row.Counter); kill++)
        {
            host.Run("pickup 30");
            host.Run("spawn Neck 1 1");
            host.Run("hit 1000 Neck");
            Assert.Equal(kill == Math.Max(1, row.Counter) ? 1 : 0, Dropped("TrophyNeck"));
        }
    }

    [Fact]
    public void A_gilded_creature_drops_three_times_its_meat_and_hide()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        host.Run("spawns off");
        int meat = Dropped("DeerMeat"), hide = Dropped("DeerHide");
        host.Run("wildblood spawn Deer 0 gilded");
        host.Run("killall 50");
        Assert.Contains(Dropped("DeerMeat") - meat, new[] { 3, 6 });
        Assert.Contains(Dropped("DeerHide") - hide, new[] { 3, 6 });
    }

    private static bool Alive(string prefab) => Character.GetAllCharacters().Any(c => Utils.GetPrefabName(c.gameObject) == prefab && !c.IsDead());

    [Fact]
    public void Kills_made_together_all_end_in_deaths_with_luck_deciding_them()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        host.Run("spawns off");
        for (int i = 0; i < 8; i++) host.Run("wildblood spawn Neck 0 Leeching");

        host.Run("killall");
        host.Run("wait 1");
        Assert.False(Alive("Neck"));
    }

    [Fact]
    public void Malformed_saved_luck_refuses_writes_but_holds_no_death()
    {
        using var host = new HostFixture();
        host.Run("spawns off");
        // An entry with no number for its counter, brought over from the luck mod's key at load.
        Player.m_localPlayer.m_customData[LuckCodec.SourceKey(ZNet.instance.GetWorldUID())] = "TrophyNeck:0.1:x";
        host.Session.Reload();
        Assert.Equal("TrophyNeck:0.1:x", Player.m_localPlayer.m_customData[LuckCodec.StorageKey(ZNet.instance.GetWorldUID())]);

        host.Run("spawn Deer 2");
        host.Run("killall");
        Assert.False(Alive("Deer"));
    }

    [Fact]
    public void A_decoy_removed_with_its_cloning_creature_leaves_no_luck_decision_waiting()
    {
        using var host = new HostFixture();
        Set(WildbloodSettings.Cheats.CreatureCommands, true);
        host.Run("spawns off");
        host.Run("wildblood spawn Neck 1 cloning");
        host.Run("hit 3 Neck");
        // The decoy looks for its creature on the next frame, the one in which the creature dies
        // while the decoy's kill still waits its turn.
        var decoy = UnityEngine.Object.FindObjectsByType<ZalraRia.Wildblood.Adopted.Mutations.CloneDecoy>(UnityEngine.FindObjectsSortMode.None).Single();
        typeof(ZalraRia.Wildblood.Adopted.Mutations.CloneDecoy).GetField("_nextCheck", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(decoy, 0f);
        global::Console.instance.TryRunCommand("killall");
        host.Run("wait 2");
        Assert.False(Alive("Neck"));

        host.Session.Stop();
        Assert.DoesNotContain("com.cyribex.wildblood.luck-decision", HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners));
    }
}
