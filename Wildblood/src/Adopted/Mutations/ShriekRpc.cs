using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// The routed call that carries a shriek to every peer: each one plays the sound and deafens
    /// its own player when the player stands within the radius.
    /// </summary>
    public static class ShriekRpc
    {
        public const string Name = "wildblood_shriek";
        private static readonly string[] ShriekWords = { "screech", "scream", "shriek" };
        private static ZRoutedRpc _registeredOn;

        /// <summary>Registers the call once on each routed bus.</summary>
        public static void EnsureRegistered()
        {
            ZRoutedRpc bus = ZRoutedRpc.instance;
            if (bus == null || ReferenceEquals(bus, _registeredOn)) return;
            bus.Register<Vector3, float, float, string>(Name, (sender, at, radius, mute, sound) =>
                Guard.Run("ShriekRpc.Receive", () => Receive(at, radius, mute, sound)));
            _registeredOn = bus;
        }

        internal static void Send(Vector3 at, float radius, float mute, string sound)
        {
            EnsureRegistered();
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Name, at, radius, mute, sound ?? "");
        }

        private static void Receive(Vector3 at, float radius, float mute, string sound)
        {
            if (!BlinkEffects.Headless())
                CosmeticClone.Sound(EffectResolver.ResolveSound(sound, ShriekWords, "Screecher shriek sound"), at);
            Player player = Player.m_localPlayer;
            if (player != null && !player.IsDead() && (player.transform.position - at).sqrMagnitude <= radius * radius)
                ShriekDeafness.Deafen(mute);
        }
    }
}
