using System;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Util;
using ZalraRia.Wildblood.Config;
using ZalraRia.Wildblood.Runtime;
using ZalraRia.Wildblood.Stars;
using UnityEngine;
using WildbloodPlugin = ZalraRia.Wildblood.Runtime.Plugin;

namespace ZalraRia.Wildblood.Adopted.Adapters
{
    /// <summary>
    /// The owner side of the Crucible offspring-stars wire. The importer never
    /// writes another mod's instance on Wildblood's behalf, so it asks instead: the
    /// breeding reflector resolves this at zero, and only a confirmed <c>true</c>
    /// switches inheritance on — a standalone import never sets it, so a fresh birth
    /// keeps its tier, as before the wire existed. A throw or an older provider still
    /// reads as <c>false</c> at every call site (the absent-capability contract).
    /// </summary>
    public static class OffspringStarsCapability
    {
        public static void Register(ProductRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            registration.AddCapability(TamedStars.OffspringCapability,
                TamedStars.OffspringVersion, (Func<bool>)Allow);
        }

        public static bool Allow()
        {
            try
            {
                // Any unready state answers false, the same as an absent capability, so offspring
                // keep their tier.
                if (!WildbloodPlugin.Running || !WildbloodPlugin.NativeRulesReady || WildbloodPlugin.Settings == null) return false;
                var settings = WildbloodPlugin.Settings;
                if (!settings.Get(WildbloodSettings.General.Enabled)) return false;
                if (!settings.Get(WildbloodSettings.General.StarsEnabled)) return false;
                return TamedStars.InheritOffspring(settings.Get(WildbloodSettings.Traits.TamedStars),
                    RuleState.Active.CreatureStars);
            }
            catch (Exception)
            {
                // A throw must read as false, never as permission to inherit stars.
                return false;
            }
        }
    }
}
