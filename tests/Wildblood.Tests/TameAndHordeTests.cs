/*
 * Drives tamed breeding and horde mode through a running host. A Hen pair carries its mutation and
 * stars through an egg into a chick. Horde mode doubles a spawn group and weakens it. A young
 * boar's rolled stars return once stars are enabled, and a tamed boar that loses its traits stops
 * healing and loses its plating. Settings are changed through the plugin's BepInEx config between
 * host commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Traits;
using Xunit;

namespace Wildblood.Tests;

/// <summary>Tamed creatures breeding, and horde mode, through the host.</summary>
[Collection("Host")]
public class TameAndHordeTests
{
    /// <summary>
    /// Bind returns the entry already bound under that section and key, and the value is then
    /// written onto it.
    /// </summary>
    private static void Set<T>(HostFixture host, string section, string key, T value) =>
        host.Session.Plugins.First(p => p.Info.Metadata.GUID == ZalraRia.Wildblood.Runtime.Plugin.Guid).Config.Bind(section, key, value).Value = value;

    /// <summary>
    /// The Unity bool check drops characters already destroyed, and only the given prefab name is
    /// kept.
    /// </summary>
    private static List<Character> All(string prefab) =>
        Character.GetAllCharacters().Where(c => c && Utils.GetPrefabName(c.gameObject) == prefab).ToList();

    [Fact]
    public void Two_starred_tames_lay_an_egg_and_hatch_a_chick_carrying_their_mutation_and_at_most_their_stars()
    {
        using var host = new HostFixture();
        Set(host, "12 - Cheats", "Creature Commands", true);
        host.Run("spawns off");
        host.Run("wildblood spawn Hen 2 frostbound");
        host.Run("wildblood spawn Hen 2 frostbound");
        host.Run("tame");
        List<Character> parents = All("Hen");
        // The mother has carried long enough, so her next procreation brings forth the egg.
        Procreation mother = parents[0].GetComponent<Procreation>();
        // A pregnant value of 1 makes the next Procreate produce the egg at once.
        mother.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);
        mother.Procreate();
        ItemDrop egg = ItemDrop.s_instances.Single(i => Utils.GetPrefabName(i.gameObject) == "ChickenEgg");
        // The egg carries the parents' traits in its custom data under "wildblood.traits", and the
        // decoded mask must hold Frostbound alone.
        Assert.True(TraitBlob.TryDecode(egg.m_itemData.m_customData["wildblood.traits"], out TraitSet carried));
        Assert.Equal(Mutations.Bit(Mutation.Frostbound), carried.Mutations);
        int level = egg.m_itemData.m_quality;
        // Two-star parents are level 3, so the egg's level, kept as its quality, lies between 1
        // and 3.
        Assert.InRange(level, 1, 3);
        // The player moves away and time passes so the egg can hatch. The chick must take the
        // egg's level and the same mutation mask on its ZDO.
        host.Run("goto 60 60");
        host.Run("wait 80");
        Character chick = All("Hen").Except(parents).Single();
        Assert.Equal(level, chick.GetLevel());
        Assert.Equal(Mutations.Bit(Mutation.Frostbound), chick.m_nview.GetZDO().GetInt("wildblood.mask"));
    }

    [Fact]
    public void Horde_mode_doubles_a_spawn_group_tags_it_wild_and_weakens_it()
    {
        using var host = new HostFixture();
        Set(host, "13 - Horde", "Horde", true);
        // With stars and traits off a creature keeps the game's level, so only the horde scales it.
        Set(host, "1 - General", "Stars Enabled", false);
        Set(host, "1 - General", "Traits Enabled", false);
        host.Run("spawns off");
        // A group of exactly 2 with room for 4 should yield 4 wild boars once horde mode doubles
        // it. The spawn data itself must still say 2, so the doubling never writes into the group.
        var group = new SpawnSystem.SpawnData { m_name = "Boar", m_prefab = ZNetScene.instance.GetPrefab("Boar"), m_maxSpawned = 4, m_groupSizeMin = 2, m_groupSizeMax = 2, m_maxLevel = 1 };
        SpawnSystem.instance.UpdateSpawnList(new List<SpawnSystem.SpawnData> { group }, DateTime.Now, false);
        host.Run("frames 10");
        List<Character> wild = All("Boar").Where(c => c.m_nview.GetZDO().GetBool("wildblood.wild")).ToList();
        Assert.Equal(4, wild.Count);
        Assert.Equal(2, group.m_groupSizeMax);
        // Each horde boar must end at 6.5 health, compared to three decimal places.
        Assert.All(wild, c => Assert.Equal(6.5f, c.GetMaxHealth(), 3));
    }

    [Fact]
    public void A_young_born_while_stars_are_off_keeps_the_game_level_and_regains_its_rolled_stars_once_loaded_with_stars_on()
    {
        using var host = new HostFixture();
        Set(host, "12 - Cheats", "Creature Commands", true);
        Set(host, "1 - General", "Stars Enabled", false);
        host.Run("spawns off");
        host.Run("wildblood spawn Boar 1");
        host.Run("wildblood spawn Boar 1");
        host.Run("tame");
        // The keeper's bonus rolls the young one a star above its parents: 2 stars, while the game gives it their level.
        Character mother = All("Boar").First(c => c.IsTamed());
        mother.m_nview.GetZDO().Set("grindstone_star_up", 5);
        mother.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);
        mother.GetComponent<Procreation>().Procreate();
        // With stars off, the piggy takes its parents' level 2. After the reload with stars on, it
        // shows its rolled two stars as level 3.
        Assert.Equal(2, All("Boar_piggy").Single().GetLevel());
        Set(host, "1 - General", "Stars Enabled", true);
        host.Run("reload");
        Assert.Equal(3, All("Boar_piggy").Single().GetLevel());
    }

    [Fact]
    public void A_leeching_boar_tamed_while_tames_lose_their_traits_stops_healing()
    {
        using var host = new HostFixture();
        Set(host, "12 - Cheats", "Creature Commands", true);
        Set(host, "4 - Traits", "Tamed Keep Traits", false);
        host.Run("spawns off");
        host.Run("wildblood spawn Boar 2 leeching plated");
        // The hit leaves the boar below full health, so any healing would show during the wait.
        host.Run("hit 12");
        host.Run("tame");
        Character boar = All("Boar").Single(c => c.IsTamed());
        float health = boar.GetHealth();
        host.Run("wait 15");
        Assert.Equal(health, boar.GetHealth());
        // Its plates went with its traits: a blow lands whole.
        host.Run("hit 4");
        Assert.Equal(health - 4f, boar.GetHealth(), 2);
    }
}
