/*
 * Exercises the wildblood console command and the creature compendium through a fresh host per
 * test, checking the text each command returns. The reading subcommands work with default
 * settings. Spawn, karma and purge need the Creature Commands setting, which Set switches on by
 * rebinding the plug-in's live config entry.
 */
using System.IO;
using System.Linq;
using UnityEngine.UI;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible.UI;
using Xunit;

namespace Wildblood.Tests;

/// <summary>The console command <c>wildblood</c> and the creature compendium, through the host.</summary>
[Collection("Host")]
public class WildbloodCommandTests
{
    /// <summary>
    /// Bind returns the entry the plug-in already holds, so the assignment takes effect at once.
    /// </summary>
    private static void Set<T>(HostFixture host, string section, string key, T value) =>
        host.Session.Plugins.First(p => p.Info.Metadata.GUID == ZalraRia.Wildblood.Runtime.Plugin.Guid).Config.Bind(section, key, value).Value = value;

    [Fact]
    public void Reading_subcommands_answer_and_a_wrong_one_prints_help()
    {
        using var host = new HostFixture();
        // An unknown subcommand prints the usage line and a description of each subcommand.
        string help = host.Run("wildblood nonsense");
        Assert.Contains("wildblood lore | inspect", help);
        Assert.Contains("\nlore opens the creature compendium;", help);
        Assert.Contains("World tier 0", host.Run("wildblood tier"));
        // The reference file lives under the host root's config folder, and the command answers
        // with its path.
        string path = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "reference.txt");
        Assert.Contains(path, host.Run("wildblood reference"));
        // The file contains at least one row where Boar is followed by a tab.
        Assert.Contains("Boar\t", File.ReadAllText(path));
        Assert.Contains("Fire (fire): chance", host.Run("wildblood effects Boar Meadows"));
        host.Run("spawn Boar");
        // Inspect names the nearby creature in parentheses.
        Assert.Contains("(Boar)", host.Run("wildblood inspect"));
    }

    [Fact]
    public void Cheats_are_refused_while_off_and_spawn_karma_and_purge_once_on()
    {
        using var host = new HostFixture();
        Assert.Contains("Creature commands are off.", host.Run("wildblood spawn Boar 2"));
        Set(host, "12 - Cheats", "Creature Commands", true);
        host.Run("spawns off");
        // The mod: prefix adds the Fire effect on top of the frostbound trait.
        string spawned = host.Run("wildblood spawn Boar 2 frostbound mod:fire");
        Assert.Contains("wildblood spawn: Boar 2★ frostbound", spawned);
        Assert.Contains("Fire", spawned);
        string inspected = host.Run("wildblood inspect");
        Assert.Contains("(Boar) 2★", inspected);
        Assert.Contains("Frostbound:", inspected);
        Assert.Contains("Karma 12", host.Run("wildblood karma 12"));
        Assert.Contains("wildblood purge: removed", host.Run("wildblood purge"));
        // After purge, inspect finds no creature in range.
        Assert.Contains("no creature within", host.Run("wildblood inspect"));
    }

    [Fact]
    public void Lore_and_the_menu_row_open_the_compendium_which_turns_pages_and_closes_with_the_inventory()
    {
        using var host = new HostFixture();
        string shown = host.Run("wildblood lore");
        Assert.Contains("[window WildbloodCompendium]", shown);
        Assert.Contains("Bloated", shown);
        KitWindow window = KitWindows.Open.Single(w => w.Id == "WildbloodCompendium");
        window.Panel.GetComponentsInChildren<Button>().Single(b => b.name == "Next").Click();
        Assert.Contains("Page 2 of", host.Run("frames 1"));
        // Hiding the inventory also closes the compendium.
        InventoryGui.instance.Hide();
        Assert.DoesNotContain("WildbloodCompendium", host.Run("frames 1"));
        Assert.True(MeadworksMenu.Choose("wildblood.lore"));
        // Two frames pass before the window reopened from the menu row appears.
        Assert.Contains("[window WildbloodCompendium]", host.Run("frames 2"));
    }

    [Fact]
    public void Tier_lists_every_boss_key_with_which_are_set()
    {
        using var host = new HostFixture();
        // Setting one boss key raises the world tier to 1; tier lists every boss key with whether
        // it is set.
        host.Run("setkey defeated_gdking");
        string tier = host.Run("wildblood tier");
        Assert.Contains("World tier 1\n  defeated_eikthyr: not set\n  defeated_gdking: set\n", tier);
        Assert.Contains("\n  defeated_frozenking_p3: not set\n", tier);
    }
}
