/*
 * Builds the default level-override YAML as one string by passing a single StringBuilder through
 * small append helpers. The main builder writes header notes, live Global and Boss blocks, a live
 * TentaRoot entry and commented-out examples. It calls AppendDefaultLevelModifiers at the end of
 * both the Global and Boss blocks, with different numbers for each. The helpers differ only in
 * whether they put "# " before a line and how far they indent it. Call order carries the YAML
 * structure: each key's children must come straight after it at a deeper indent.
 */
using System.Text;

namespace ZalraRia.Wildblood.AdoptedCm;

internal static class NativeModifierDefaults
{
    /// <summary>
    /// Live lines set defaults; lines written by AppendTemplateLine or AppendTemplateBlankLine stay
    /// commented out as examples, so they change nothing unless uncommented.
    /// </summary>
    internal static string BuildDefaultLevelOverrideYaml()
    {
        // Nothing leaves the builder until the final ToString, so the order of the calls below is
        // the order of lines in the file.
        var builder = new StringBuilder();
        // Header notes carry no indent, so they sit at column zero as top-level YAML comments.
        AppendTemplateComment(
            builder,
            "Targets: Global, Boss, biome, group, or prefab; omitted fields inherit independently.");
        AppendTemplateComment(
            builder,
            "Priority: non-boss/Enforcer prefab > group > biome > Global; regular boss prefab > group > Boss.");
        AppendTemplateComment(
            builder,
            "Nested biome blocks override their parent target in that biome.");
        AppendTemplateComment(
            builder,
            "modifiers: omit/{} = inherit, [] = clear; tuples start with chance% and may omit only trailing values.");
        // The bare "#" keeps a visual gap between the notes and the first live block without
        // adding an empty line.
        AppendTemplateBlankLine(builder);

        // Top-level target keys are written at indent 0, and their fields are written at indent 1,
        // which is two spaces.
        builder.AppendLine("Global:");
        // Each entry is a weight, not a percentage: [80, 20] gives level 1 an 80/100 share and
        // level 2 a 20/100 share.
        AppendIndented(builder, 1, "level: [80, 20]                       # Weights by level: level 1 = 80, level 2 = 20.");
        // Under Global this field stays commented out, while the Boss block at 221 writes
        // scalePerLevel as a live line.
        AppendTemplateLine(builder, 1, "scalePerLevel: 0.1                    # Optional CM star growth; 0 = none. Omit for prefab sizes in ExceptLevel mode; CM growth is skipped in dungeons.");
        AppendIndented(builder, 1, "damage: 1                            # Level-1 damage multiplier.");
        // With damagePerLevel 0.25, a level-3 creature deals damage * (1 + 2 * 0.25) = 1.5 times
        // base.
        AppendIndented(builder, 1, "damagePerLevel: 0.25                 # Vanilla: 0.5. Replaces vanilla growth: damage * (1 + (level - 1) * value).");
        AppendIndented(builder, 1, "health: 1                            # Level-1 max-health multiplier.");
        // With healthPerLevel 1, level 3 has base * health * 3 health.
        AppendIndented(builder, 1, "healthPerLevel: 1                    # Health = base * health * (1 + (level - 1) * value).");
        AppendIndented(builder, 1, "distanceScaling: [0.03, 0.08, 1000, 5] # damageStep, healthStep, stepMeters, maxSteps (0 = unlimited). Acts only while the Distance Scaling setting is on.");
        // Chance grows by 3% of its value per 1000 m, capped at 8 steps: 20 * 1.03 = 20.6, 20 *
        // 1.24 = 24.8.
        AppendTemplateLine(builder, 1, "modifierDistanceScaling: [0.03, 1000, 8] # chanceStep, stepMeters, maxSteps; 20% -> 20.6% at 1000m, 24.8% at 8000m+.");
        // False selects the non-boss numbers: a chance of 5, a drain of 0.01, and Blamer values of
        // 5, 0.5 and 45.
        AppendDefaultLevelModifiers(builder, false);

        builder.AppendLine();
        // Everything after "#" on this line is a YAML comment, so the only key this line adds is
        // Boss.
        builder.AppendLine("Boss:                                  # Regular bosses only; Enforcers use non-boss rules.");
        // Left commented so bosses use the fallback or the biome preset; an empty list would fail
        // validation.
        AppendIndented(builder, 1, "# level: [100]                       # Boss fallback: level 1; omit to allow the enabled built-in biome preset ([] is invalid).");
        AppendIndented(builder, 1, "scalePerLevel: 0.1");
        AppendIndented(builder, 1, "damage: 1");
        AppendIndented(builder, 1, "damagePerLevel: 0.1");
        AppendIndented(builder, 1, "health: 1");
        AppendIndented(builder, 1, "healthPerLevel: 0.5");
        // True selects the boss numbers: a chance of 10, a drain of 0.002, and Blamer values of 0,
        // 1 and 60.
        AppendDefaultLevelModifiers(builder, true);

        builder.AppendLine();
        // A live entry that shows the [] clear form in the default file.
        builder.AppendLine("TentaRoot:");
        AppendIndented(builder, 1, "modifiers: []                       # Clears inherited modifiers for this prefab.");
        builder.AppendLine();
        AppendTemplateComment(builder, "Optional examples; uncomment only what you need.");
        // The ForestBrutes block at 242 targets the group name defined here, and the Troll block
        // at 245 nests BlackForest one level deeper.
        AppendTemplateLine(builder, 0, "groups:");
        AppendTemplateLine(builder, 1, "ForestBrutes:");
        AppendTemplateLine(builder, 2, "- Troll");
        AppendTemplateLine(builder, 2, "- Greydwarf_Elite");
        AppendTemplateBlankLine(builder);
        AppendTemplateLine(builder, 0, "Meadows:");
        AppendTemplateLine(builder, 1, "level: [100]");
        AppendTemplateBlankLine(builder);
        AppendTemplateLine(builder, 0, "ForestBrutes:");
        AppendTemplateLine(builder, 1, "health: 1.1");
        AppendTemplateBlankLine(builder);
        AppendTemplateLine(builder, 0, "Troll:");
        AppendTemplateLine(builder, 1, "BlackForest:");
        AppendTemplateLine(builder, 2, "damage: 1.2");

        // Every helper ends with AppendLine, so the returned text ends with a line break.
        return builder.ToString();
    }

    /// <summary>
    /// Writes the modifiers key at indent 1 and its entries at indent 2, so it has to be the last
    /// call in a target block; both callers use it that way.
    /// </summary>
    static void AppendDefaultLevelModifiers(
        StringBuilder builder,
        bool bossDefaults)
    {
        // Bosses get a higher roll chance but a slower regeneration drain and a stronger, more
        // capped Blamer.
        string chance = bossDefaults ? "10" : "5";
        // The drain feeds only the regenerating entry, where the boss value of 0.002 is one fifth
        // of the non-boss 0.01.
        string drain = bossDefaults ? "0.002" : "0.01";
        // Blamer chance is 0 for bosses, so regular bosses never roll it by default; non-bosses
        // use the shared chance.
        string blamerChance = bossDefaults ? "0" : chance;
        // These two values appear only in the blamer line. At 0.5 per second a non-boss reaches
        // the 45 cap after 90 seconds, and at 1 per second a boss reaches 60 after 60 seconds.
        string blamerKarmaPerSecond = bossDefaults ? "1" : "0.5";
        string blamerMaxKarmaGain = bossDefaults ? "60" : "45";

        // With eight 5% entries in a group the total is 40, so 60% of rolls give no modifier in
        // that group.
        AppendIndented(
            builder,
            1,
            "modifiers:                           # One per group; totals below 100 allow none, above 100 are weights.");

        // Group headers are YAML comments at the entry indent, so they add no keys. For bosses,
        // the eight offense entries at 10 each total 80, leaving 20% of rolls with no offense
        // modifier.
        AppendIndented(builder, 2, "# Offense: Enraged to Undodgeable");
        AppendIndented(
            builder,
            2,
            $"enraged: {chance}, 0.15                 # chance%, outgoingDamageBonus");
        AppendIndented(
            builder,
            2,
            $"fire: {chance}, 0.2                     # chance%, addedFireDamage");
        AppendIndented(
            builder,
            2,
            $"frost: {chance}, 0.1                    # chance%, addedFrostDamage");
        AppendIndented(
            builder,
            2,
            $"lightning: {chance}, 0.1                # chance%, addedLightningDamage");
        AppendIndented(
            builder,
            2,
            $"spirit: {chance}, 0.05                  # chance%, addedSpiritDoT");
        AppendIndented(
            builder,
            2,
            $"armorPiercing: {chance}, 0.3            # chance%, ignoredPlayerArmor");
        AppendIndented(
            builder,
            2,
            $"staggering: {chance}, 0.6               # chance%, staggerBonus");
        AppendIndented(
            builder,
            2,
            $"undodgeable: {chance}, 0.25             # chance%, damageReduction");

        // The eight defense entries total 40 for non-bosses and 80 for bosses, the same as
        // offense.
        AppendIndented(builder, 2, "# Defense: Armored to Chameleon");
        AppendIndented(
            builder,
            2,
            $"armored: {chance}, 0.3                 # chance%, damageReduction");
        AppendIndented(
            builder,
            2,
            $"deathward: {chance}, 0.2, 10, 3         # chance%, restoredHealth, cooldownSeconds, maxActivations");
        // This is the only entry that uses the drain variable, and it is one of two entries whose
        // second value differs between bosses and non-bosses.
        AppendIndented(
            builder,
            2,
            $"regenerating: {chance}, {drain}, 20      # chance%, maxHealthRatioPerSecond, healthPerSecondCap (0 = unlimited)");
        AppendIndented(
            builder,
            2,
            $"reflection: {chance}, 0.1, 0.5         # chance%, actualMeleeDamageReflected, procChance");
        AppendIndented(
            builder,
            2,
            $"vortex: {chance}, 0.5                  # chance%, projectileIgnoreProc");
        AppendIndented(
            builder,
            2,
            $"adaptive: {chance}, 0.5                # chance%, rememberedTypeDamageReduction");
        // Unflinching takes only the chance, so its tuple has a single value.
        AppendIndented(
            builder,
            2,
            $"unflinching: {chance}                    # chance%");
        AppendIndented(
            builder,
            2,
            $"chameleon: {chance}, 10                  # chance%, immunitySwitchSeconds");

        // Because toxicDeath is fixed at 10, this group totals 7 × 5 + 10 = 45 for non-bosses and
        // 7 × 10 + 10 = 80 for bosses.
        AppendIndented(builder, 2, "# Affliction: Exposed to ToxicDeath");
        AppendIndented(
            builder,
            2,
            $"exposed: {chance}, 0.2, 0.5, 5          # chance%, damageTaken, proc, duration");
        AppendIndented(
            builder,
            2,
            $"weakened: {chance}, 0.2, 0.5, 5         # chance%, outgoingDamageReduction, proc, duration");
        AppendIndented(
            builder,
            2,
            $"withered: {chance}, 0.5, 0.5, 5         # chance%, healingReduction, proc, duration");
        AppendIndented(
            builder,
            2,
            $"crippling: {chance}, 0.5, 0.5, 0.5, 5  # chance%, moveReduction, jumpReduction, proc, duration");
        AppendIndented(
            builder,
            2,
            $"disruptive: {chance}, 0.5, 0.5, 0.5, 5  # chance%, staminaRegenReduction, eitrRegenReduction, proc, duration");
        AppendIndented(
            builder,
            2,
            $"adrenalineDrain: {chance}, 0.5, 0.5, 0.5, 5 # chance%, currentAdrenalineRemoved, adrenalineGainReduction, procChance, duration");
        // Corrosive has four values, while the other proc entries in this group have five or six.
        AppendIndented(
            builder,
            2,
            $"corrosive: {chance}, 0.5, 0.5, 5          # chance%, durabilityLossBonus, procChance, duration");
        // Uses a fixed 10% chance rather than the shared chance, so it is the same for bosses and
        // non-bosses.
        AppendIndented(
            builder,
            2,
            $"toxicDeath: 10, 0.3, 4, blob_aoe   # chance%, maxHealthDamage, radius, triggerEffect");

        // With the boss Blamer chance at 0, this group totals 7 × 10 = 70 for bosses, against 8 ×
        // 5 = 40 for non-bosses.
        AppendIndented(builder, 2, "# Special: Swift to Blamer");
        AppendIndented(
            builder,
            2,
            $"swift: {chance}, 0.4                  # chance%, movementSpeedBonus");
        AppendIndented(
            builder,
            2,
            $"attackSpeed: {chance}, 0.3            # chance%, attackSpeedBonus");
        AppendIndented(
            builder,
            2,
            $"vampiric: {chance}, 0.3               # chance%, actualDirectDamageHealing");
        AppendIndented(
            builder,
            2,
            $"reaping: {chance}, 0.05, 20, 0.1, 2, 0.01, 0.2, 0.05, 0.5 # chance%, heal/base, healMaxActivations, maxHealth/base, maxHealthCap, damagePerKill, damageCap, scalePerKill, scaleCap");
        // The fourth value is written as a bare name, so YAML reads it as a plain string rather
        // than a number.
        AppendIndented(
            builder,
            2,
            $"blink: {chance}, 6, 16, fx_Adrenaline1  # chance%, cooldown, maxRange, startEffect");
        AppendIndented(
            builder,
            2,
            $"omen: {chance}, 0.5                  # chance%, forcedEnforcerChance");
        AppendIndented(
            builder,
            2,
            $"juggernaut: {chance}, 150, 5           # chance%, minimumPushForce, cooldownSeconds");
        // This entry takes three of its four values from variables, so it is the main place where
        // boss and non-boss lines differ.
        AppendIndented(
            builder,
            2,
            $"blamer: {blamerChance}, {blamerKarmaPerSecond}, {blamerMaxKarmaGain}, 0.75           # chance%, karmaPerSecond, maxKarmaGain (0 = unlimited), fleeHealthRatio");
    }

    /// <summary>
    /// Two spaces per indent level; YAML nesting depends on this width.
    /// </summary>
    static void AppendIndented(
        StringBuilder builder,
        int indent,
        string text)
    {
        // The indent is a level count, not a space count: indent 2 gives four spaces. A negative
        // level makes Append(char, int) throw ArgumentOutOfRangeException.
        builder.Append(' ', indent * 2);
        builder.AppendLine(text);
    }

    /// <summary>
    /// No indent is added, so these notes can only appear at column zero.
    /// </summary>
    static void AppendTemplateComment(
        StringBuilder builder,
        string text)
    {
        builder.Append("# ");
        builder.AppendLine(text);
    }

    /// <summary>
    /// The "# " prefix comes before the indent, so removing just that prefix leaves valid indented
    /// YAML.
    /// </summary>
    static void AppendTemplateLine(
        StringBuilder builder,
        int indent,
        string text)
    {
        // If only the first two characters are deleted, the indent and the text that follow stay
        // valid YAML at the intended depth.
        builder.Append("# ");
        builder.Append(' ', indent * 2);
        builder.AppendLine(text);
    }

    /// <summary>
    /// A lone "#" with no trailing space keeps comment gaps from leaving trailing whitespace.
    /// </summary>
    static void AppendTemplateBlankLine(StringBuilder builder)
    {
        builder.AppendLine("#");
    }
}
