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
    private static void Set<T>(HostFixture host, string section, string key, T value) =>
        host.Session.Plugins.First(p => p.Info.Metadata.GUID == "com.cyribex.wildblood").Config.Bind(section, key, value).Value = value;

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
        mother.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);
        mother.Procreate();
        ItemDrop egg = ItemDrop.s_instances.Single(i => Utils.GetPrefabName(i.gameObject) == "ChickenEgg");
        Assert.True(TraitBlob.TryDecode(egg.m_itemData.m_customData["wildblood.traits"], out TraitSet carried));
        Assert.Equal(Mutations.Bit(Mutation.Frostbound), carried.Mutations);
        int level = egg.m_itemData.m_quality;
        Assert.InRange(level, 1, 3);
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
        var group = new SpawnSystem.SpawnData { m_name = "Boar", m_prefab = ZNetScene.instance.GetPrefab("Boar"), m_maxSpawned = 4, m_groupSizeMin = 2, m_groupSizeMax = 2, m_maxLevel = 1 };
        SpawnSystem.instance.UpdateSpawnList(new List<SpawnSystem.SpawnData> { group }, DateTime.Now, false);
        host.Run("frames 10");
        List<Character> wild = All("Boar").Where(c => c.m_nview.GetZDO().GetBool("wildblood.wild")).ToList();
        Assert.Equal(4, wild.Count);
        Assert.Equal(2, group.m_groupSizeMax);
        Assert.All(wild, c => Assert.Equal(6.5f, c.GetMaxHealth(), 3));
    }
}
