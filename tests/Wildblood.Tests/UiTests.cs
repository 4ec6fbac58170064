/*
 * Drives the Wildblood plug-in's interface through a host fixture, sending console commands and
 * checking the text the host prints for plates, HUD panels and windows. Each test owns its host,
 * usually built by Quiet, which turns on the creature commands in the plug-in's config and clears
 * the world so only the test's own creatures are present. Settings change mid-test through Set,
 * windows are driven through Click and MeadworksMenu, and game time moves on through the wait and
 * frames commands. Tests that end after a death call Settle, so the next session in this process
 * starts from a settled luck decision.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Contracts;
using ZalraRia.Cyribex.Crucible.UI;
using Xunit;

namespace Wildblood.Tests;

/// <summary>Names and HUD, the boss damage board and the death recap, through the host.</summary>
[Collection("Host")]
public class UiTests
{
    /// <summary>
    /// The plug-in is found by its GUID among the session's plugins; Bind on a section and key that
    /// are already bound returns the existing entry, so assigning Value changes the live setting
    /// the plug-in reads.
    /// </summary>
    private static void Set<T>(HostFixture host, string section, string key, T value) =>
        host.Session.Plugins.First(p => p.Info.Metadata.GUID == ZalraRia.Wildblood.Runtime.Plugin.Guid).Config.Bind(section, key, value).Value = value;

    /// <summary>A quiet world where the player may use the creature commands.</summary>
    private static HostFixture Quiet()
    {
        var host = new HostFixture();
        // While this is off, wildblood spawn only answers that creature commands are off.
        Set(host, "12 - Cheats", "Creature Commands", true);
        // Natural spawns are stopped and everything present is killed, so plates, boards and
        // recaps reflect only what the test spawns.
        host.Run("spawns off");
        host.Run("killall");
        return host;
    }

    private static Button Click(string window, string button)
    {
        // Single fails the test unless exactly one open window has the id and exactly one of its
        // buttons has the name.
        Button found = KitWindows.Open.Single(w => w.Id == window).Panel.GetComponentsInChildren<Button>().Single(b => b.name == button);
        found.Click();
        return found;
    }

    /// <summary>Waits in steps of game time until the player sees the text; returns all that was seen.</summary>
    private static string WaitFor(HostFixture host, string text, int steps = 30)
    {
        string seen = "";
        // The loop stops as soon as the gathered output holds the text; otherwise it gives up
        // after the given number of single waits and returns everything seen, leaving the caller's
        // assertion to fail.
        for (int i = 0; i < steps && !seen.Contains(text); i++) seen += host.Run("wait 1");
        return seen;
    }

    /// <summary>
    /// Lets the luck decision of the last death settle: a quit with one unsettled keeps the plug-in's luck
    /// patches and framework registration (as the plug-in means to), which the next session in this process would meet.
    /// </summary>
    private static void Settle(HostFixture host) => host.Run("wait 5");

    [Fact]
    public void Starred_creature_shows_stars_and_traits_over_its_bar_and_in_its_hover_name_and_karma_shows_under_the_minimap()
    {
        using var host = Quiet();
        string shown = host.Run("wildblood spawn Greydwarf 2 bloated");
        // Level 2 shows two small stars, and by default the trait name sits on its own line under
        // the creature name.
        Assert.Contains("[plate Greydwarf *x1.3#8B5A2B *x1.3#8B5A2B]\n  Greydwarf\n  Bloated", shown);
        Assert.Contains("[hud WildbloodTierKarma]\n  Karma 0", shown);
        Assert.Contains("Bloated Greydwarf", host.Run("look"));
        // The label's top (placed from the HUD root's top, y down) lies below the minimap image's bottom.
        RectTransform karma = KitHudPanel.Visible.Single(p => p.Id == "WildbloodTierKarma").Root, root = (RectTransform)karma.parent;
        RectTransform map = Minimap.instance.m_mapImageSmall.rectTransform;
        // The minimap image's bottom edge is carried from its own space into the HUD root's space,
        // so both edges are compared in one coordinate system.
        float mapBottom = root.InverseTransformPoint(map.TransformPoint(new Vector3(0, map.rect.yMin, 0))).y;
        // The root's top plus the label's anchored y gives the label's top in root space, which
        // must lie lower than the map's bottom.
        Assert.True(root.rect.yMax + karma.anchoredPosition.y < mapBottom);
    }

    [Fact]
    public void Display_settings_move_the_trait_names_into_the_name_hide_them_or_limit_them_by_distance()
    {
        using var host = Quiet();
        host.Run("wildblood spawn Greydwarf 2 bloated");
        Set(host, "10 - Display", "Trait Names Above Creature Name", false);
        // With the setting off, the trait joins the name as a single "Bloated Greydwarf" line.
        Assert.EndsWith("[plate Greydwarf *x1.3#8B5A2B *x1.3#8B5A2B]\n  Bloated Greydwarf\n", host.Run("frames 1"));
        Set(host, "10 - Display", "Trait Names Above Creature Name", true);
        // At a distance limit of 1 the trait line disappears from both the plate and the look
        // text; the limit is set back to 0 before Show Trait Names is tested on its own.
        Set(host, "10 - Display", "Nameplate Distance", 1f);
        Assert.EndsWith("[plate Greydwarf *x1.3#8B5A2B *x1.3#8B5A2B]\n  Greydwarf\n", host.Run("frames 1"));
        Assert.Equal("Greydwarf", host.Run("look").Split('\n')[0]);
        Set(host, "10 - Display", "Nameplate Distance", 0f);
        Set(host, "10 - Display", "Show Trait Names", false);
        Assert.EndsWith("[plate Greydwarf *x1.3#8B5A2B *x1.3#8B5A2B]\n  Greydwarf\n", host.Run("frames 1"));
        Assert.Equal("Greydwarf", host.Run("look").Split('\n')[0]);
    }

    [Fact]
    public void Tethered_boss_and_its_partner_show_their_bars_one_under_the_other()
    {
        using var host = Quiet();
        string shown = host.Run("wildblood spawn Eikthyr 1 tethered");
        // The boss and its partner carry the same name; the second plate sits 90 units below the
        // first.
        Assert.Contains("[plate Eikthyr * at (0.00, 0.00)]\n  Tethered Eikthyr", shown);
        Assert.Contains("[plate Eikthyr * at (0.00, -90.00)]\n  Tethered Eikthyr", shown);
    }

    [Fact]
    public void Egg_of_mutated_tames_says_what_it_hatches_in_its_hover_text_and_tooltip()
    {
        using var host = Quiet();
        host.Run("wildblood spawn Hen 2 bloated");
        host.Run("wildblood spawn Hen 2 bloated");
        host.Run("tame");
        // The player moves away from the spawn point before the test waits for an egg.
        host.Run("goto 50 50");
        ItemDrop egg = null;
        // Polls for up to 60 rounds of five waits each for a dropped item whose name starts with
        // ChickenEgg.
        for (int i = 0; i < 60 && egg == null; i++)
        {
            host.Run("wait 5");
            egg = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).FirstOrDefault(d => d.name.StartsWith("ChickenEgg"));
        }
        Assert.NotNull(egg);
        Assert.Contains("\nHatches ", egg.GetHoverText());
        Assert.Contains(">Bloated</color>", egg.GetHoverText());
        Assert.Contains(">Bloated</color>", ItemDrop.ItemData.GetTooltip(egg.m_itemData, 1, false, 0f));
    }

    [Fact]
    public void Killing_a_boss_fills_the_board_which_previews_on_the_hud_and_damage_opens()
    {
        using var host = Quiet();
        host.Run("wildblood spawn Eikthyr 0");
        host.Run("hit 100 Eikthyr");
        // The board preview appears in the output of the killing hit itself.
        Assert.Contains("[hud WildbloodBossBoard]\n  Eikthyr defeated\n  Player   500\n  Open board", host.Run("hit 1000 Eikthyr"));
        string window = host.Run("damage");
        Assert.Contains("[window WildbloodBossBoard]\n  Wildblood · Eikthyr defeated\n  Player\n  500", window);
        Assert.Contains("Page 1 of 1", window);
    }

    [Fact]
    public void Damage_asks_the_server_when_this_client_has_no_board_and_the_preview_times_out()
    {
        using var host = Quiet();
        string none = host.Run("damage");
        Assert.Contains("No boss damage board yet.", none);
        // The answer must not mention asking the server, since the server has no board to give
        // yet.
        Assert.DoesNotContain("Asking the server", none);
        // An unknown argument prints the command's help.
        Assert.Contains("damage: opens the damage board", host.Run("damage now"));
        Set(host, "5 - Bosses", "Aspects", false);
        host.Run("spawn Eikthyr");
        host.Run("hit 100000 Eikthyr");
        // This client forgets its board; the server still holds the last one it published.
        Type.GetType("ZalraRia.Wildblood.Adopted.Tally.BossBoard, Wildblood")!.GetMethod("Forget")!.Invoke(null, null);
        Assert.Contains("[window WildbloodBossBoard]\n  Wildblood · Eikthyr defeated", host.Run("damage"));
        KitWindows.Open.Single(w => w.Id == "WildbloodBossBoard").Close();
        // After the window closes, the HUD preview still shows 30 waits later and is gone after 31
        // more.
        Assert.Contains("[hud WildbloodBossBoard]", host.Run("wait 30"));
        Assert.DoesNotContain("[hud WildbloodBossBoard]", host.Run("wait 31"));
    }

    [Fact]
    public void Death_by_creatures_gets_a_recap_whose_window_lists_hits_and_killer_and_plays_its_frames()
    {
        using var host = Quiet();
        // F9 opens the recap, and the death message names it.
        Set(host, "11 - Recap", "Recap Key", new KeyboardShortcut(KeyCode.F9));
        host.Run("wildblood spawn Draugr 0");
        // The death message line ends with the key hint and must name the killer.
        Assert.Contains("Draugr", WaitFor(host, "Press F9").Split('\n').Single(l => l.EndsWith(". Press F9 for the recap.")));
        // The Draugr is removed before the window opens, so no further death happens while the
        // recap is checked.
        host.Run("killall");
        string window = host.Run("press F9");
        Assert.Contains("[window WildbloodRecap]\n  Wildblood · Draugr", window);
        Assert.Contains("death 1 of 1 · ", window);
        // Opened at 0:00.0, before the first kept frame, it shows that frame.
        Assert.DoesNotContain("No video for this death.", window);
        // The killing blow reads 0 of 100 health, followed by a line with its damage type.
        Assert.Matches(@"· Draugr\n  \d+ damage · 0 / 100 health\n  Blunt \d+", window);
        // PriorHit moves playback to another frame; that frame's "death at" line is kept to
        // compare after playing.
        Click("WildbloodRecap", "PriorHit");
        string frame = host.Run("frames 1");
        Assert.DoesNotContain("No video for this death.", frame);
        string at = frame.Split('\n').First(l => l.Contains("death at"));
        Click("WildbloodRecap", "Play");
        string played = host.Run("wait 1");
        Assert.Contains("Pause", played);
        // One wait of playback moves the position, so the kept line no longer appears.
        Assert.DoesNotContain(at, played);
        // Pressing F9 again closes the window.
        Assert.DoesNotContain("WildbloodRecap", host.Run("press F9"));
        Assert.True(MeadworksMenu.Choose("wildblood.recap"));
        Assert.Contains("[window WildbloodRecap]", host.Run("frames 1"));
        Settle(host);
    }

    [Fact]
    public void Recap_steps_between_deaths_and_records_none_while_off()
    {
        using var host = Quiet();
        Assert.True(MeadworksMenu.Choose("wildblood.recap"));
        Assert.Contains("No deaths recorded.", host.Run("frames 1"));
        KitWindows.Open.Single(w => w.Id == "WildbloodRecap").Close();
        host.Run("wildblood spawn Draugr 0");
        // The player is killed twice and the run respawns in between.
        WaitFor(host, "You died");
        WaitFor(host, "You died");
        host.Run("killall");
        MeadworksMenu.Choose("wildblood.recap");
        // The latest death is numbered 1, so EarlierDeath steps to 2 of 2.
        Assert.Contains("death 1 of 2", host.Run("frames 1"));
        Click("WildbloodRecap", "EarlierDeath");
        Assert.Contains("death 2 of 2", host.Run("frames 1"));
        KitWindows.Open.Single(w => w.Id == "WildbloodRecap").Close();
        Set(host, "11 - Recap", "Record Deaths", false);
        host.Run("wildblood spawn Draugr 0");
        WaitFor(host, "You died");
        host.Run("killall");
        MeadworksMenu.Choose("wildblood.recap");
        // With recording off, the third death is not kept and the count stays at 2.
        Assert.Contains("death 1 of 2", host.Run("frames 1"));
        Settle(host);
    }

    [Fact]
    public void Plates_show_the_creatures_own_stars_one_large_per_five_sized_and_coloured_as_the_display_settings_say()
    {
        using var host = Quiet();
        // Level 7 shows one large star per five levels and the remaining two as small: 7 = 5 + 2.
        Assert.Contains("[plate Greydwarf *x2.2#8B5A2B *x1.3#8B5A2B *x1.3#8B5A2B]", host.Run("wildblood spawn Greydwarf 7 bloated"));
        Set(host, "10 - Display", "Large Star Size", 3f);
        Set(host, "10 - Display", "Small Star Size", 1f);
        Set(host, "10 - Display", "Colored Stars", false);
        // The sizes take the new values, a size of 1 prints as a bare star, and the colour suffix
        // is dropped.
        Assert.Contains("[plate Greydwarf *x3 * *]", host.Run("frames 1"));
    }
}
