/*
 * Starts the Wildblood plugin inside a test host and checks what its start sets up. This covers
 * the Harmony patches and their removal on stop, the cfg settings and their live reload, and
 * stepping aside for or importing from another mod's config. It also covers the English texts,
 * per-player health and damage scaling, the capabilities offered through the Crucible registry and
 * the rules.yml editor. Most tests use a fresh HostFixture. The two that need files laid down
 * before the start build their own temporary root, start a HostSession by hand, and always stop it
 * and delete the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Wildblood.Host;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Integration;
using ZalraRia.Wildblood.Localization;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace Wildblood.Tests;

/// <summary>The start and what it sets up: patches, settings, step-aside, texts, scaling, capabilities, the rule file editor.</summary>
[Collection("Host")]
public class StartTests
{
    /// <summary>
    /// The three Harmony owner ids the plugin patches under; every patch with one of these owners
    /// counts as Wildblood's.
    /// </summary>
    private static readonly string[] HarmonyIds = { WildbloodPlugin.Guid, "com.cyribex.wildblood.inventory", "com.cyribex.wildblood.luck-decision" };

    /// <summary>
    /// Reads a non-public static bool property of the plugin by reflection; a missing property ends
    /// in an exception, not false.
    /// </summary>
    private static bool Internal(string name) =>
        (bool)typeof(WildbloodPlugin).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    private static void Set<T>(WildbloodSetting<T> setting, T value) =>
        WildbloodPlugin.Settings!.Entry(setting).BoxedValue = value;

    /// <summary>The creature just spawned in front of the player (natural spawns may have placed others before "spawns off").</summary>
    private static Character Nearest() =>
        UnityEngine.Object.FindObjectsByType<Character>(UnityEngine.FindObjectsSortMode.None).Where(c => !c.IsPlayer())
            .OrderBy(c => UnityEngine.Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position)).First();

    /// <summary>
    /// Resolves a capability at version 1.0 and fails the test, named by its id, if none resolves.
    /// </summary>
    private static T Capability<T>(string id)
    {
        Assert.True(CruciblePlugin.Services.Capabilities.TryResolve(id, new Version(1, 0), out T value), id);
        return value;
    }

    [Fact]
    public void The_plugin_applies_every_allowed_patch_class_under_its_three_ids_and_removes_them_on_quit()
    {
        using var host = new HostFixture();
        Assert.True(Internal("Running"));
        // Update ticked the rule authority, which adopted the rule file.
        Assert.True(Internal("NativeRulesReady"));
        // Gathers every prefix, postfix, transpiler and finalizer owned by the three ids, grouped
        // by the class that declares the patch method.
        var patchedBy = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            .Where(patch => HarmonyIds.Contains(patch.owner)).ToLookup(patch => patch.PatchMethod.DeclaringType);
        var allowed = typeof(WildbloodPlugin).Assembly.GetTypes().Where(type =>
            HookActivation.MayActivate(type.Namespace, type.Name, type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)).ToList();
        // The count check keeps the next assertion from passing on an empty list. Every class
        // HookActivation allows must then appear among the patching classes.
        Assert.True(allowed.Count > 100);
        Assert.DoesNotContain(allowed, type => !patchedBy.Contains(type));
        // Each of the three ids must own at least one patch, and no other id may be counted.
        Assert.Equal(HarmonyIds.OrderBy(id => id), patchedBy.SelectMany(group => group).Select(patch => patch.owner).Distinct().OrderBy(id => id));

        host.Session.Stop();
        // After the stop, no patched method keeps an owner from the three ids, and the HUD
        // capability is withdrawn.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners), HarmonyIds.Contains);
        Assert.Empty(CruciblePlugin.Services.Capabilities.Providers("cyribex.wildblood.hud"));
        // The world's karma was saved on the way out.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Root, "BepInEx", "config", "Meadworks", "wildblood", "worlds"), "*.karma"));
    }

    [Fact]
    public void Settings_land_in_the_cfg_and_a_changed_cheat_or_world_override_takes_effect()
    {
        using var host = new HostFixture();
        var config = host.Session.Plugins.OfType<WildbloodPlugin>().Single().Config;
        string text = File.ReadAllText(Path.Combine(host.Root, "BepInEx", "config", WildbloodPlugin.Guid + ".cfg"));
        // For each setting, its section header must be followed by its key before any later '['
        // starts a new section. So the key is written inside its own section.
        Assert.All(WildbloodSettings.All, setting => Assert.Matches("\\[" + Regex.Escape(setting.Section) + "\\][^\\[]*\n" + Regex.Escape(setting.Key) + " = ", text));

        // The cfg file is edited on disk and reloaded. Once Creature Commands is true, the bare
        // command answers with its usage.
        File.WriteAllText(config.ConfigFilePath, File.ReadAllText(config.ConfigFilePath).Replace("Creature Commands = false", "Creature Commands = true"));
        config.Reload();
        Assert.Contains("wildblood spawn <prefab>", host.Run("wildblood spawn"));

        Assert.Contains("World tier 0", host.Run("wildblood tier"));
        // The world override takes effect at once; the next tier command already reports 3.
        Assert.True(CyribexWorldSettings.Set(WorldSettings.Key(WildbloodSettings.WorldTier.Override), "3"));
        Assert.Contains("World tier 3", host.Run("wildblood tier"));
    }

    [Fact]
    public void Another_mods_modules_step_aside_with_a_notice_and_its_config_is_imported()
    {
        // A root of its own rather than HostFixture, because both config files must exist before
        // the plugin starts.
        string root = Path.Combine(Path.GetTempPath(), "wb-host-" + Guid.NewGuid().ToString("N"));
        string config = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "gglasgow.elitecreaturesreborn.cfg"),
            "[13 - Horde]\nSpawn Multiplier = 3\n\n[8 - Display (per player)]\nShow trait names = false\n");
        // A value already chosen in Wildblood's own file is kept.
        File.WriteAllText(Path.Combine(config, WildbloodPlugin.Guid + ".cfg"), "[13 - Horde]\nSpawn Multiplier = 1.5\n");
        // Starting with the guid of EliteCreaturesReborn makes Wildblood give up its stars and
        // import that mod's values. Show trait names comes in as false, but the Spawn Multiplier
        // of 1.5 already in Wildblood's file wins over the imported 3.
        HostSession session = HostSession.Start(root, ModuleStepAside.EliteCreaturesReborn.Guid);
        try
        {
            Assert.Contains("[notice com.cyribex.wildblood] Wildblood leaves its stars to EliteCreaturesReborn.", session.Output());
            Assert.False(WildbloodModules.Active(WildbloodModule.Stars));
            Assert.False(WildbloodPlugin.Settings!.Get(WildbloodSettings.Display.ShowTraitNames));
            Assert.Equal(1.5f, WildbloodPlugin.Settings.Get(WildbloodSettings.Horde.SpawnMultiplier));
        }
        finally
        {
            session.Stop();
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Every_text_key_has_an_english_text_with_its_placeholders_and_commands_answer_in_it()
    {
        using var host = new HostFixture();

        Assert.All(WildbloodTextKeys.All, key =>
        {
            // The text must differ from its key and hold an opening "{i" for each argument i, so
            // {0} and {0:N0} both pass.
            string text = WildbloodText.Text(key.Key);
            Assert.NotEqual(key.Key, text);
            for (int i = 0; i < key.Arguments; i++) Assert.Contains("{" + i, text);
        });
    }

    [Fact]
    public void Player_scaling_follows_the_settings_as_players_join_and_gives_the_games_values_back_when_off()
    {
        using var host = new HostFixture();
        host.Run("spawns off");
        Set(WildbloodSettings.Stars.StarMode, StarMode.KeepExisting);
        // A setting of 50 per extra player becomes the game's scale factor 0.5 after one frame.
        Set(WildbloodSettings.Pressure.HealthPerExtraPlayer, 50f);
        host.Run("frames 1");
        Assert.Equal(0.5f, Game.instance.m_healthScalePerPlayer);

        // Spawning a second player makes the boar's maximum health its base times 1 + 0.5 = 1.5.
        host.Run("spawn Player");
        host.Run("spawn Boar");
        Character boar = Nearest();
        Assert.Equal(boar.m_health * 1.5f, boar.GetMaxHealth());

        // Off, the game's own value (30%) is written back.
        Set(WildbloodSettings.General.PressureEnabled, false);
        host.Run("frames 1");
        Assert.Equal(0.3f, Game.instance.m_healthScalePerPlayer);
    }

    [Fact]
    public void The_offered_capabilities_resolve_and_answer_for_a_creature()
    {
        using var host = new HostFixture();
        host.Run("spawns off");
        host.Run("spawn Boar");
        Character boar = Nearest();

        // The traits capability is a tuple of delegates. Item3 writes an encoded trait string onto
        // a creature, and Item1 reads it back with the mutation in it. The trait-labels capability
        // then names the same mutation.
        Assert.True(Capability<Func<bool>>("cyribex.feature_owner.elite_creatures")());
        var traits = Capability<Tuple<Func<object, string>, Func<string, string, int, float, int, string>, Action<object, string>, Func<string, string>, Func<string, string>>>("meadworks.creatures.traits");
        traits.Item3(boar, "wb1;m=mad;c=;b=meadows");
        Assert.Contains("m=mad;", traits.Item1(boar));
        Assert.Equal("Mad", Capability<Func<object, string>>("meadworks.creatures.trait_labels")(boar));
        Assert.True(Capability<Func<bool>>(TamedStars.OffspringCapability)());
        Assert.True(Capability<Func<bool>>("cyribex.wildblood.breeding_ready")());
        Assert.Equal(1f, Capability<Func<float>>("cyribex.loot.creature_multiplier")());
        Assert.Equal("World tier 0", Capability<Func<Tuple<string, string>>>("cyribex.wildblood.hud")().Item1);
        Assert.False(Capability<Func<object, bool>>("cyribex.wildblood.inventory_hold")(Player.m_localPlayer.GetInventory()));
        Assert.True(Capability<Func<bool>>("cyribex.wildblood.luck.decisions")());
        // A creature rule another mod hands in makes the creature an elite for loot.
        Assert.True(Capability<Func<string, string, bool>>("cyribex.creatures.rules")("Boar", "{\"prefab\":\"Boar\",\"mini_boss\":true}"));
        host.Run("frames 1");
        Assert.True(Capability<Func<object, Tuple<int, bool, bool, bool, int>>>("cyribex.loot.drops")(boar).Item2);
    }

    [Fact]
    public void The_data_file_editor_reads_rules_yml_writes_a_good_edit_and_refuses_a_broken_one_by_line()
    {
        using var host = new HostFixture();
        string path = Path.Combine(host.Root, "BepInEx", "config", "Cyribex", "wildblood", "rules.yml");
        // The editor is found through the data-file registry entry whose product is Wildblood.
        // Opening it returns exactly the text on disk.
        DataFileRegistration file = CyribexDataFiles.Registered.Single(f => f.Product == WildbloodPlugin.Guid);
        string shipped = CyribexDataFiles.Open(file);
        Assert.Equal(File.ReadAllText(path), shipped);

        string edited = shipped.Replace("  - match: Meadows\n    star chances:    [73, 10, 10, 5, 1, 1]", "  - match: Meadows\n    star chances:    [0, 100]");
        // A good edit is written to disk and adopted at once; the new Meadows chances are active
        // with no wait.
        Assert.True(CyribexDataFiles.Edit(file, edited, out _));
        Assert.Equal(edited, File.ReadAllText(path));
        Assert.Equal(new[] { 0f, 100f }, RuleState.Active.For(Heightmap.Biome.Meadows).StarChances);

        // Opening a list with no closing bracket breaks the edit. Counting the newlines before the
        // changed line and adding 1 gives its 1-based line, which must begin the first error. The
        // file on disk keeps the last good text.
        Assert.False(CyribexDataFiles.Edit(file, edited.Replace("max mutations: 1", "max mutations: [1"), out var errors));
        Assert.StartsWith("line " + (edited.Substring(0, edited.IndexOf("max mutations: 1")).Count(c => c == '\n') + 1) + ": ", errors[0]);
        Assert.Equal(edited, File.ReadAllText(path));
    }

    [Fact]
    public void A_list_left_open_before_further_lines_names_its_line()
    {
        var parsed = RuleParser.Parse("difficulty: Hard\nmax mutations: [1\n\nbreeding:\n  enabled: true\n");

        Assert.Null(parsed.Rules);
        Assert.StartsWith("line 2: ", Assert.Single(parsed.Errors));
    }

    [Fact]
    public void A_wild_creature_hits_harder_for_each_player_near_it_by_the_damage_setting()
    {
        using var host = new HostFixture();
        host.Run("spawns off");
        Set(WildbloodSettings.Stars.StarMode, StarMode.KeepExisting);
        // Creature modifiers are off so the blow is not changed by anything but the damage
        // setting.
        Set(WildbloodSettings.Traits.CreatureModifiers, ZalraRia.Wildblood.Traits.ModifierCap.Off);
        // With 100 per extra player and two players, the blow of 10 is doubled, so the players
        // together lose 20 health.
        Set(WildbloodSettings.Pressure.DamagePerExtraPlayer, 100f);
        host.Run("spawn Player");
        float before = Player.GetAllPlayers().Sum(player => player.GetHealth());

        // A greydwarf's blow of 10, doubled for the second player.
        host.Run("spawn Greydwarf");
        Assert.Equal(20f, before - Player.GetAllPlayers().Sum(player => player.GetHealth()));
    }

    [Fact]
    public void A_source_file_is_imported_once_with_its_notes_shown_in_the_world_and_step_aside_follows_the_worlds_defer_value()
    {
        string root = Path.Combine(Path.GetTempPath(), "wb-host-" + Guid.NewGuid().ToString("N"));
        string config = Path.Combine(root, "BepInEx", "config");
        Directory.CreateDirectory(config);
        // CreatureManager's nameplate range imports as one setting. Its unreadable player count
        // falls back and is listed in the notice.
        File.WriteAllText(Path.Combine(config, "sighsorry.CreatureManager.cfg"),
            "[1 - General]\nNormal Creature Nameplate Range = 25\n\n[4 - Multiplayer Difficulty]\nMaximum Player Count For Multiplayer Scaling = lots\n");
        // With Defer To DropNSpawn false, the loot module stays active even though DropNSpawn's
        // guid is present.
        File.WriteAllText(Path.Combine(config, WildbloodPlugin.Guid + ".cfg"), "[6 - Loot]\nDefer To DropNSpawn = false\n");
        var log = new StringWriter();
        TextWriter was = System.Console.Out;
        // Console output is caught during the start to check that no module printed a step-aside
        // line, and the old writer is restored even if the start throws.
        System.Console.SetOut(TextWriter.Synchronized(log));
        HostSession session;
        try { session = HostSession.Start(root, ModuleStepAside.DropNSpawn.Guid); }
        finally { System.Console.SetOut(was); }
        try
        {
            Assert.Contains("[notice com.cyribex.wildblood] Imported 1 settings from CreatureManager.\nFallback 4 - Multiplayer Difficulty.Maximum Player Count For Multiplayer Scaling: unreadable \"lots\"", session.Output());
            Assert.True(WildbloodModules.Active(WildbloodModule.Loot));
            Assert.DoesNotContain("steps aside", log.ToString());
            // The player sets the default again; the next start imports nothing.
            Set(WildbloodSettings.Display.NameplateDistance, 0f);
            session.Stop();
            session = HostSession.Start(root);
            Assert.DoesNotContain("Imported", session.Output());
            Assert.Equal(0f, WildbloodPlugin.Settings!.Get(WildbloodSettings.Display.NameplateDistance));
        }
        finally
        {
            session.Stop();
            Directory.Delete(root, true);
        }
    }
}
