/*
 * Scales drop chances and amounts for creature loot. Amounts and most chances are multiplied by
 * the vanilla factor, but a low chance on a row that scales quantity is kept unscaled for a
 * locally owned elite that keeps its native level.
 */
namespace ZalraRia.Wildblood.AdoptedCm {
    internal static class NativePseudoChance {
        internal static float ScaleChance(
            float chance,
            float vanillaFactor,
            CharacterDrop.Drop row,
            Character character
        ) {
            // Every guard must hold: quantity scaling, a chance in (0, BadLuckThreshold], the Loot
            // module active, the PseudoCounterOff global key unset and a character present.
            if (Wildblood.Loot.AmountScaling.ScalesQuantity(
                    row.m_levelMultiplier,
                    row.m_levelMultiplierNotAmount
                ) && chance > 0f &&
                chance <= Wildblood.Loot.LootMath.BadLuckThreshold &&
                Runtime.WildbloodModules.Active(
                    Integration.WildbloodModule.Loot
                ) &&
                ZoneSystem.instance != null &&
                !ZoneSystem.instance.GetGlobalKey(GlobalKeys.PseudoCounterOff) &&
                character != null
            ) {
                Wildblood.Adopted.Runtime.EliteController controller =
                    character.GetComponent<Wildblood.Adopted.Runtime.EliteController>();
                // Example: chance 0.05 with factor 2 stays 0.05 when this ready, owned controller
                // keeps its level; otherwise it becomes 0.1.
                if (controller != null && controller.Ready &&
                    controller.View != null && controller.View.IsValid() &&
                    controller.View.IsOwner() &&
                    (controller.KeepsNativeLevel ||
                        Wildblood.Adopted.Rules.RuleState.Active.KeepsLevel(
                            controller.Traits.Stars,
                            character.IsBoss()
                        ))
                ) {
                    return chance;
                }
            }
            return chance * vanillaFactor;
        }

        /// <summary>
        /// Multiplies whatever the row and character are, e.g. amount 3 with factor 2 gives 6.
        /// </summary>
        internal static int ScaleAmount(
            int amount,
            int vanillaFactor,
            CharacterDrop.Drop row,
            Character character
        ) {
            return amount * vanillaFactor;
        }
    }
}
