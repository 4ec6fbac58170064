/*
 * Covers the chat-command router and its permission gate, and the filter that decides which patch
 * classes may activate. It also covers strict parsing and scaling of season drop facts, and the
 * logic that turns modules off when another installed source provides them. All of these are pure
 * static decisions. The tests feed in literal words, flags and numbers and compare the returned
 * route, gate, amount or decision.
 */
using System.Linq;
using ZalraRia.Wildblood.Integration;
using Xunit;

namespace Wildblood.Tests.Core;

public class IntegrationTests
{
    /// <summary>
    /// Puts the command word in front so each test lists only its arguments. As the mixed-case
    /// calls show, words are matched without regard to case.
    /// </summary>
    static LoreRoute Route(params string[] words) => LoreBook.Route(new[] { "wildblood" }.Concat(words).ToArray());

    [Fact]
    public void Lore_routes_by_command_shape_and_gates_cheats()
    {
        // No arguments, an unknown theft verb, too many arguments for purge or lore, and a null
        // array all route to Help.
        Assert.Equal(LoreRoute.Help, Route());
        Assert.Equal(LoreRoute.TheftRecover, Route("Theft", "RECOVER"));
        Assert.Equal(LoreRoute.TheftStatus, Route("theft"));
        Assert.Equal(LoreRoute.Help, Route("theft", "steal"));
        Assert.Equal(LoreRoute.Spawn, Route("spawn", "Troll", "3", "mad"));
        Assert.Equal(LoreRoute.Help, Route("purge", "a", "b"));
        Assert.Equal(LoreRoute.Help, Route("lore", "a", "b"));
        Assert.Equal(LoreRoute.Help, LoreBook.Route(null));

        // Lore needs no flags, and Karma with the first flag false reports AuthorityNotReady.
        // Effects also needs the second flag (NotAdmin without it), and Spawn needs the third as
        // well (CheatOff without it).
        Assert.Equal(CommandGate.Allowed, LoreBook.Gate(LoreRoute.Lore, false, false, false));
        Assert.Equal(CommandGate.AuthorityNotReady, LoreBook.Gate(LoreRoute.Karma, false, true, true));
        Assert.Equal(CommandGate.NotAdmin, LoreBook.Gate(LoreRoute.Effects, true, false, false));
        Assert.Equal(CommandGate.Allowed, LoreBook.Gate(LoreRoute.Effects, true, true, false));
        Assert.Equal(CommandGate.CheatOff, LoreBook.Gate(LoreRoute.Spawn, true, true, false));
        Assert.Equal(CommandGate.Allowed, LoreBook.Gate(LoreRoute.Spawn, true, true, true));

        // Literal swaps markup and template characters for lookalike glyphs and turns a tab into a
        // space. It cuts to the length limit with the ellipsis counted in it, so "abcdefg" at 5
        // gives four letters plus "…".
        Assert.Equal("a‹b›＄c d", LoreBook.Literal("a<b>$c\td", 10));
        Assert.Equal("abcd…", LoreBook.Literal("abcdefg", 5));
        // Page 7 of 25 items at 10 per page lands on the last page, indices 20 to 24.
        Assert.Equal(new[] { 20, 21, 22, 23, 24 }, LoreBook.PageIndices(7, 25, 10));
    }

    [Fact]
    public void Only_registered_or_own_namespace_patches_may_activate()
    {
        const string own = HookActivation.RuntimeNamespace;
        // A patch in the runtime namespace or a child of it activates only when the flag is true.
        // A namespace that merely starts with the same text is refused, as are a null namespace
        // and the two named loot patches.
        Assert.True(HookActivation.MayActivate(own, "AnyPatch", true));
        Assert.True(HookActivation.MayActivate(own + ".Sub", "AnyPatch", true));
        Assert.False(HookActivation.MayActivate(own, "AnyPatch", false));
        Assert.False(HookActivation.MayActivate(own + "X", "AnyPatch", true));
        Assert.False(HookActivation.MayActivate(own, "GenerateDropListPatch", true));
        Assert.False(HookActivation.MayActivate(own, "DungeonLootPatch", true));
        Assert.False(HookActivation.MayActivate(null, "AnyPatch", true));
        // Outside that namespace only registered names activate: LootPatch is listed for this
        // namespace, UnlistedPatch is not.
        Assert.True(HookActivation.MayActivate("ZalraRia.Wildblood.Adopted.Patches", "LootPatch", true));
        Assert.False(HookActivation.MayActivate("ZalraRia.Wildblood.Adopted.Patches", "UnlistedPatch", true));
    }

    [Fact]
    public void Season_facts_parse_strictly_and_scale_meat_but_not_gear()
    {
        // Unknown keys such as the repeated x are ignored. A repeated known key, a negative rate,
        // effects=0 or a day beyond length makes the parse fail. Here wood=0 reads back as active
        // with 0.25.
        Assert.True(SeasonDrops.TryParse("effects=1;season=2;day=3;length=10;meat=2;wood=0;x=1;x=2", out var rates));
        Assert.Equal((true, 2f, true, 0.25f), (rates.MeatActive, rates.Meat, rates.WoodActive, rates.Wood));
        Assert.False(SeasonDrops.TryParse("effects=0;season=2;day=3;length=10;meat=2", out _));
        Assert.False(SeasonDrops.TryParse("effects=1;season=2;day=11;length=10", out _));
        Assert.False(SeasonDrops.TryParse("effects=1;season=2;day=3;length=10;meat=2;meat=3", out _));
        Assert.False(SeasonDrops.TryParse("effects=1;season=2;day=3;length=10;meat=-1", out _));
        // A reader that throws yields inactive rates instead of passing the exception on.
        Assert.False(SeasonDrops.Read(() => throw new System.Exception()).MeatActive);

        // The last argument decides the fractional part: 3 × 0.5 = 1.5 becomes 2 with 0.4 and 1
        // with 0.6. 80 × 3 is capped at 100, but 150 keeps its amount because it already exceeds
        // the cap.
        Assert.Equal(2, SeasonDrops.ScaleAmount(3, 0.5f, 0.4));
        Assert.Equal(1, SeasonDrops.ScaleAmount(3, 0.5f, 0.6));
        Assert.Equal(100, SeasonDrops.ScaleAmount(80, 3f, 0));
        Assert.Equal(150, SeasonDrops.ScaleAmount(150, 3f, 0));
        // A hide is scaled from 2 to 4, while a piece of armor keeps its amount of 2.
        Assert.Equal(4, SeasonDrops.Stack("DeerHide", 2, 2f, true, 0));
        Assert.Equal(2, SeasonDrops.Stack("ArmorLeatherChest", 2, 2f, true, 0));
        Assert.True(SeasonDrops.IsWood("FineWood"));

        // Wrap binds the facts to the number and the session text, so unwrapping with different
        // session text fails.
        string carrier = SeasonDrops.Wrap(5, "s|1", "effects=1");
        Assert.True(SeasonDrops.TryUnwrap(carrier, 5, "s|1", out string facts));
        Assert.Equal("effects=1", facts);
        Assert.False(SeasonDrops.TryUnwrap(carrier, 5, "s|2", out _));
    }

    [Fact]
    public void Installed_sources_take_over_the_modules_they_provide()
    {
        // Finding the luck source's GUID steps the Luck module aside, unless the switches disable
        // that source.
        var luck = ModuleStepAside.Decide(new[] { ModuleStepAside.SaveYourLuckBruh.Guid }, null, false);
        Assert.True(luck.SteppedAside(WildbloodModule.Luck));
        Assert.False(ModuleStepAside.Decide(new[] { ModuleStepAside.SaveYourLuckBruh.Guid },
            new SourceSwitches { SylbEnabled = false }, false).Any);

        // With this source present, karma off and target switching on, AI and Traits step aside
        // but Pressure stays, and Loot names the source. An id string that is not its registered
        // GUID triggers nothing.
        var cm = ModuleStepAside.Decide(new[] { ModuleStepAside.CreatureManager.Guid },
            new SourceSwitches { CmKarmaOff = true, CmTargetSwitchOff = false }, true);
        Assert.True(cm.SteppedAside(WildbloodModule.AI));
        Assert.True(cm.SteppedAside(WildbloodModule.Traits));
        Assert.False(cm.SteppedAside(WildbloodModule.Pressure));
        Assert.Equal(new[] { ModuleStepAside.CreatureManager }, cm.SourcesOf(WildbloodModule.Loot));
        Assert.False(ModuleStepAside.Decide(new[] { "sighsorry.creaturemanager" }, null, false).Any);
    }
}
