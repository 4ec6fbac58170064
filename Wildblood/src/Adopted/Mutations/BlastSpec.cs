/*
 * Carries one blast's damage, radius, star count, and effect and sound names between peers. Write
 * and Read use the same order (float, float, int, string, string), so changing one without the
 * other misreads every field after the change.
 */
using ZalraRia.Wildblood.Adopted.Rules;
using ZalraRia.Wildblood.Adopted.Scaling;
using ZalraRia.Wildblood.Adopted.Traits;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    // The data of one blast, written to and read from a network package.
    public readonly struct BlastSpec
    {
        public readonly float Damage;
        public readonly float Radius;
        public readonly int Stars;
        public readonly string Effect;
        public readonly string Sound;

        public BlastSpec(float damage, float radius, int stars, string effect, string sound)
        {
            Damage = damage;
            Radius = radius;
            Stars = stars;
            // Null names become empty, so a constructed spec never hands Write a null string.
            Effect = effect ?? "";
            Sound = sound ?? "";
        }

        public void Write(ZPackage pkg)
        {
            pkg.Write(Damage);
            pkg.Write(Radius);
            pkg.Write(Stars);
            pkg.Write(Effect);
            pkg.Write(Sound);
        }

        /// <summary>
        /// C# evaluates the arguments left to right, so the reads follow the written order.
        /// </summary>
        public static BlastSpec Read(ZPackage pkg)
            => new BlastSpec(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadInt(), pkg.ReadString(), pkg.ReadString());
    }
}
