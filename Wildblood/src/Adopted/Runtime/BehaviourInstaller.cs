/*
 * Reads the controller's trait set and installs behaviour components for each mutation found,
 * through a chain of private stages that each hand off to the next at their end. Callers only need
 * Install, since the private stages run only through this chain. The trait object is read once and
 * passed down unchanged. Components go in the order the checks appear in the code, so the
 * Devouring component always comes before the Gilded one.
 */
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Traits;

namespace ZalraRia.Wildblood.Adopted.Runtime
{
    public static class BehaviourInstaller
    {
        /// <summary>
        /// Installs the behaviours for each mutation in a fixed order, passing through
        /// InstallLater, InstallWinter and InstallCloning. Some mutations need two components.
        /// </summary>
        public static void Install(EliteController controller)
        {
            // Fetched once here and passed to every later stage, so all checks read the same trait
            // object.
            CreatureTraits traits = controller.Traits;
            if (traits.Has(Mutation.Cloaked))
            {
                controller.InstallBehaviour<CloakBehaviour>();
            }
            if (traits.Has(Mutation.Leeching))
            {
                controller.InstallBehaviour<LeechBehaviour>();
            }
            if (traits.Has(Mutation.Miasmic))
            {
                // MiasmaField is installed before MiasmaBody.
                controller.InstallBehaviour<MiasmaField>();
                controller.InstallBehaviour<MiasmaBody>();
            }
            if (traits.Has(Mutation.Devouring))
            {
                controller.InstallBehaviour<DevourBehaviour>();
            }
            // Every mutation after Devouring is handled only down this chain, so returning before
            // this call would skip all of them.
            InstallLater(controller, traits);
        }

        private static void InstallLater(EliteController controller, CreatureTraits traits)
        {
            if (traits.Has(Mutation.Gilded))
            {
                controller.InstallBehaviour<GildedBehaviour>();
            }
            if (traits.Has(Mutation.Blinking))
            {
                controller.InstallBehaviour<BlinkBehaviour>();
            }
            if (traits.Has(Mutation.Relentless))
            {
                controller.InstallBehaviour<RelentlessBehaviour>();
            }
            if (traits.Has(Mutation.Screecher))
            {
                controller.InstallBehaviour<ScreecherBehaviour>();
            }
            if (traits.Has(Mutation.Howling))
            {
                controller.InstallBehaviour<HowlBehaviour>();
            }
            // Hands off to the next stage.
            InstallWinter(controller, traits);
        }

        private static void InstallWinter(EliteController controller, CreatureTraits traits)
        {
            if (traits.Has(Mutation.Frostbound))
            {
                controller.InstallBehaviour<FrostAura>();
                controller.InstallBehaviour<FrostTrail>();
            }
            if (traits.Has(Mutation.Mudbound))
            {
                controller.InstallBehaviour<MudTrail>();
            }
            if (traits.Has(Mutation.Flamebound))
            {
                // Flamebound gets FlameAuraLook along with the trail; the decoy branch can add
                // that same look on its own.
                controller.InstallBehaviour<FlameTrail>();
                controller.InstallBehaviour<FlameAuraLook>();
            }
            // The cloning stage runs last, after all trail and aura components.
            InstallCloning(controller, traits);
        }

        /// <summary>
        /// Cloning takes precedence over Decoy, so the two never both install.
        /// </summary>
        private static void InstallCloning(EliteController controller, CreatureTraits traits)
        {
            if (traits.Has(Mutation.Cloning))
            {
                controller.InstallBehaviour<CloneBehaviour>();
            }
            else if (traits.Decoy)
            {
                // Reached only when Cloning is absent and Decoy is set.
                controller.InstallBehaviour<CloneDecoy>();
                // These looks depend on Wears, not Has. A decoy that wears Frostbound without
                // having it gets FrostAuraLook alone, with no FrostAura or FrostTrail.
                if (traits.Wears(Mutation.Frostbound))
                {
                    controller.InstallBehaviour<FrostAuraLook>();
                }
                if (traits.Wears(Mutation.Flamebound))
                {
                    // With Flamebound by Has, Decoy set and Cloning absent,
                    // InstallBehaviour<FlameAuraLook> is called twice: once in the winter stage
                    // and once here.
                    controller.InstallBehaviour<FlameAuraLook>();
                }
            }
        }
    }
}
