/*
 * Checks four things: the settings catalogue, world-over-config value resolution, access rules for
 * changing settings in each kind of session, and the planner that imports values from other
 * configuration formats. Each test drives static entry points with literal inputs. It then asserts
 * the chosen value together with its source, block reason or import note, so a change in lookup,
 * normalization or mapping shows up as one failed assertion.
 */
using System;
using System.Linq;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Conversion;
using ZalraRia.Wildblood.Stars;
using Xunit;

namespace Wildblood.Tests.Core;

public class ConfigTests
{
    [Fact]
    public void Catalogue_finds_every_setting_by_id_and_every_default_is_already_normal()
    {
        var all = WildbloodSettings.All;
        // Ids must be unique ignoring case, because Find matches without regard to case.
        Assert.Equal(all.Count, all.Select(s => s.Id.ToLowerInvariant()).Distinct().Count());
        foreach (var setting in all)
        {
            // Find trims surrounding spaces, ignores case and returns the catalogue's own
            // instance. Every default must come back unchanged from its own normalization.
            Assert.Same(setting, WildbloodSettings.Find(" " + setting.Id.ToUpperInvariant() + " "));
            Assert.Equal(setting.DefaultValue, setting.NormalizeBoxed(setting.DefaultValue));
        }
        // An unknown id and a null id both give null instead of throwing.
        Assert.Null(WildbloodSettings.Find("2 - Stars.Nope"));
        Assert.Null(WildbloodSettings.Find(null));
        // Normalize clamps the player count, so 40 becomes 25.
        Assert.Equal(25, WildbloodSettings.Pressure.MaxPlayersForScaling.Normalize(40));
    }

    [Fact]
    public void World_values_win_over_config_and_fall_back_when_unreadable()
    {
        var difficulty = WildbloodSettings.Stars.Difficulty;
        // World keys are lowercase dotted names, and Key refuses the player-count setting with
        // ArgumentException.
        Assert.Equal("mw.wildblood.stars.difficulty", WorldSettings.Key(difficulty));
        Assert.Throws<ArgumentException>(() => WorldSettings.Key(WildbloodSettings.Pressure.MaxPlayersForScaling));
        // World text is trimmed and read without case (" hard " gives Hard from World). Unreadable
        // world text such as "3" falls back to the config value, or to the setting default when
        // config is null.
        Assert.Equal((Difficulty.Hard, ValueSource.World), WorldSettings.Resolve(difficulty, " hard ", Difficulty.Easy));
        Assert.Equal((Difficulty.Easy, ValueSource.Config), WorldSettings.Resolve(difficulty, "3", Difficulty.Easy));
        Assert.Equal((Difficulty.Medium, ValueSource.Default), WorldSettings.Resolve(difficulty, "nope", null));
        // A world value of 12 is clamped to 8 but is still reported as coming from World.
        Assert.Equal((8, ValueSource.World), WorldSettings.Resolve(WildbloodSettings.WorldTier.Override, "12", 2));
        // With no world text, ResolveText takes the config text.
        Assert.Equal(("x", ValueSource.Config), WorldSettings.ResolveText(WildbloodSettings.WorldTier.BossKeys, null, "x"));
    }

    [Fact]
    public void Only_local_settings_and_the_authority_write_freely_on_a_remote_client()
    {
        SessionFacts Remote(ServerKind server, bool admin) => new(SessionKind.RemoteClient, server, admin);
        // Local settings are writable from a remote client, and single player may write world
        // settings.
        Assert.Equal(BlockReason.None, SettingAccess.Decide(SettingScope.Local, Remote(ServerKind.Vanilla, false)));
        Assert.Equal(BlockReason.None, SettingAccess.Decide(SettingScope.World, SessionFacts.SinglePlayer));
        // A vanilla server blocks even an admin. An unknown server kind is still pending
        // authority, and a server without the product reports ProductDisabled. On a Wildblood
        // server a non-admin gets SetByServer, while an admin is allowed.
        Assert.Equal(BlockReason.VanillaServer, SettingAccess.Decide(SettingScope.ServerAuthoritative, Remote(ServerKind.Vanilla, true)));
        Assert.Equal(BlockReason.AuthorityPending, SettingAccess.Decide(SettingScope.World, Remote(ServerKind.Unknown, true)));
        Assert.Equal(BlockReason.ProductDisabled, SettingAccess.Decide(SettingScope.Cheat, Remote(ServerKind.CrucibleWithoutWildblood, true)));
        Assert.Equal(BlockReason.SetByServer, SettingAccess.Decide(SettingScope.World, Remote(ServerKind.Wildblood, false)));
        Assert.Equal(BlockReason.None, SettingAccess.Decide(SettingScope.World, Remote(ServerKind.Wildblood, true)));
        // Cheats are locked on a vanilla server even for an admin, and stay unlocked for a
        // non-admin on a Wildblood server.
        Assert.True(SettingAccess.CheatLocked(Remote(ServerKind.Vanilla, true)));
        Assert.False(SettingAccess.CheatLocked(Remote(ServerKind.Wildblood, false)));
    }

    [Fact]
    public void Import_plan_maps_converts_clamps_and_names_what_it_leaves()
    {
        // Sample input with a mix of cases: the preset, level mode and karma mode each map to a
        // setting. The player count is above the cap, the minimap flag has no counterpart, and the
        // key in section 9 is unknown.
        const string cm = "# CreatureManager\n[2 - Levels]\nBiome Level Preset = Very Hard\nEnable Level System = ExceptLevel\n" +
            "[3 - Karma]\nKarma System Mode = EnforcerOnly\nShow Karma Value On Minimap = true\n" +
            "[4 - Multiplayer Difficulty]\nMaximum Player Count For Multiplayer Scaling = 40\n[9 - Other]\nFoo = 1\n";
        var plan = SourceImport.Plan(ImportSource.CreatureManagerConfig, cm);
        // Picks the single planned value whose SettingId matches, so a missing or duplicated
        // mapping fails here.
        object Value(WildbloodSetting s) => plan.Values.Single(v => v.SettingId == s.Id).Value;
        Assert.Equal(Difficulty.VeryHard, Value(WildbloodSettings.Stars.Difficulty));
        // The ExceptLevel mode maps to StarMode.KeepExisting.
        Assert.Equal(StarMode.KeepExisting, Value(WildbloodSettings.Stars.StarMode));
        Assert.Equal(KarmaMode.EnforcerOnly, Value(WildbloodSettings.Pressure.KarmaMode));
        // 40 is planned as 25, and the plan records a Clamped note for it.
        Assert.Equal(25, Value(WildbloodSettings.Pressure.MaxPlayersForScaling));
        Assert.Contains(plan.Notes, n => n.Kind == ImportNoteKind.Clamped && n.Source.EndsWith("Multiplayer Scaling"));
        Assert.Contains(plan.Notes, n => n.Kind == ImportNoteKind.Skipped && n.Source == "3 - Karma.Show Karma Value On Minimap");
        Assert.Contains(plan.Notes, n => n.Kind == ImportNoteKind.Unknown && n.Source == "9 - Other.Foo");

        // CreatureManager has no Custom preset; the rules file does.
        var custom = SourceImport.Plan(ImportSource.CreatureManagerConfig, "[2 - Levels]\nBiome Level Preset = custom\n");
        // The result is Medium, and the only note is a Fallback.
        Assert.Equal(Difficulty.Medium, custom.Values.Single().Value);
        Assert.Equal(ImportNoteKind.Fallback, custom.Notes.Single().Kind);
        // The rules source accepts Custom, but a numeric difficulty there still falls back to
        // Medium.
        var rules = SourceImport.Plan(ImportSource.EliteCreaturesRebornRules, "difficulty: Custom\nmax mutations: 2\n");
        Assert.Equal(Difficulty.Custom, rules.Values.Single(v => v.SettingId == WildbloodSettings.Stars.Difficulty.Id).Value);
        Assert.Equal(Difficulty.Medium, SourceImport.Plan(ImportSource.EliteCreaturesRebornRules, "difficulty: 3\n").Values.Single().Value);
        // FileName returns the fixed file name for a known source and throws for an undefined enum
        // value.
        Assert.Equal("vapok.mods.SaveYourLuckBruh.cfg", SourceImport.FileName(ImportSource.SaveYourLuckBruhConfig));
        Assert.Throws<ArgumentException>(() => SourceImport.FileName((ImportSource)9));
    }
}
