using ZalraRia.Wildblood.Adopted.Util;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The looks of mutations that move or call out: the tell before a blink, the blink itself.
    /// Nothing is shown on a process without a screen.
    /// </summary>
    public static class BlinkEffects
    {
        private static readonly string[] TellWords = { "ping", "wishbone" };
        private static readonly string[] BlinkWords = { "ghost", "spawn", "teleport" };

        /// <summary>True on a dedicated server, where no effect is drawn or heard.</summary>
        public static bool Headless() => Machine.Headless;

        /// <summary>The warning a Blinking creature gives before it goes.</summary>
        public static void Tell(string effect, string sound, Vector3 at)
        {
            if (Headless()) return;
            CosmeticClone.Spawn(EffectResolver.Resolve(effect, TellWords, "Blinking tell effect"), null, at, false);
            CosmeticClone.Sound(EffectResolver.ResolveSound(sound, TellWords, "Blinking tell sound"), at);
        }

        /// <summary>The flash where a creature leaves and where it arrives.</summary>
        public static void Blink(string effect, Vector3 from, Vector3 to)
        {
            if (Headless()) return;
            GameObject prefab = EffectResolver.Resolve(effect, BlinkWords, "Blinking blink effect");
            CosmeticClone.Spawn(prefab, null, from, false);
            CosmeticClone.Spawn(prefab, null, to, false);
        }
    }
}
