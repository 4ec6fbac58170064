using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Wildblood.AdoptedCm
{
    /// <summary>
    /// The sole declaring-scope owner across Attack's three private
    /// entrypoints. DoMeleeAttack and DoAreaAttack resolve at Priorities 0-800;
    /// ProjectileAttackTriggered intentionally delegates to both, so its
    /// native scope intersects every computation that occurs within the
    /// delegate call.
    /// </summary>
    [HarmonyPatch]
    internal static class CreatureManagerUndodgeableAttackScopePatch
    {
        /// <summary>
        /// Each missing target is skipped, so the remaining patches still apply.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] names =
            {
                "DoMeleeAttack",
                "DoAreaAttack",
                "ProjectileAttackTriggered"
            };
            foreach (string name in names)
            {
                var method = CreatureHarmonyTargetResolver.FindDeclared(
                    typeof(global::Attack), name,
                    "Undodgeable attack handling",
                    argumentTypes: System.Type.EmptyTypes);
                if (method != null) yield return method;
            }
        }

        /// <summary>
        /// The prefix runs last, so it opens the scope as close to the original as possible, and
        /// the finalizer runs first to close it. This nests it inside other patches.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Prefix(
            global::Attack __instance,
            System.Reflection.MethodBase __originalMethod,
            out CreatureModifierManager.UndodgeableScopeState __state)
        {
            // ProjectileAttackTriggered maps to None, so the melee or area calls nested inside it
            // set their own path.
            var path = __originalMethod.Name switch
            {
                "DoMeleeAttack" => CreatureModifierManager.UndodgeableSourcePath.Melee,
                "DoAreaAttack" => CreatureModifierManager.UndodgeableSourcePath.Area,
                _ => CreatureModifierManager.UndodgeableSourcePath.None
            };
            __state = CreatureModifierManager.BeginUndodgeableAttackScope(
                __instance, path);
        }

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(
            Exception __exception,
            ref CreatureModifierManager.UndodgeableScopeState __state)
        {
            // A finalizer runs on throw too, so the scope always closes. Returning the exception
            // unchanged lets it propagate.
            CreatureModifierManager.EndUndodgeableScope(ref __state);
            return __exception;
        }
    }

    /// <summary>Projectile-owned native dodge invocation.</summary>
    [HarmonyPatch]
    internal static class CreatureManagerUndodgeableProjectileScopePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var method = CreatureHarmonyTargetResolver.FindDeclared(
                typeof(global::Projectile), "IsValidTarget",
                "Undodgeable projectile handling",
                new[] { typeof(global::IDestructible) });
            if (method != null) yield return method;
        }

        [HarmonyPriority(Priority.Last)]
        static void Prefix(global::Projectile __instance,
            global::IDestructible destr,
            out CreatureModifierManager.UndodgeableScopeState __state)
        {
            __state = CreatureModifierManager.BeginUndodgeableProjectileScope(
                __instance, destr);
        }

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(
            Exception __exception,
            ref CreatureModifierManager.UndodgeableScopeState __state)
        {
            CreatureModifierManager.EndUndodgeableScope(ref __state);
            return __exception;
        }
    }

    /// <summary>
    /// Owns exactly one declaring-scope Projectile.OnHit invocation. It does not
    /// resolve or bind the invoker's later prefixes, and it does not change the
    /// projectile's priorities, movement, hit handling, zero-damage branch,
    /// ownership, lifetime, or responses to other explosion or helper calls.
    /// </summary>
    [HarmonyPatch(
        typeof(global::Projectile),
        nameof(global::Projectile.OnHit),
        new[]
        {
            typeof(Collider),
            typeof(Vector3),
            typeof(bool),
            typeof(Vector3)
        })]
    internal static class CreatureManagerVortexProjectileImpactScopePatch
    {
        // Ordering here is reversed from the other patches: First opens the vortex scope outermost
        // and Last closes it after all other finalizers.
        [HarmonyPriority(Priority.First)]
        static void Prefix(
            global::Projectile __instance,
            Collider collider,
            bool water,
            out CreatureModifierManager.VortexProjectileImpactScopeState __state)
        {
            __state = CreatureModifierManager.BeginVortexProjectileImpact(
                __instance, collider, water);
        }

        [HarmonyPriority(Priority.Last)]
        static Exception Finalizer(
            Exception __exception,
            ref CreatureModifierManager.VortexProjectileImpactScopeState __state)
        {
            CreatureModifierManager.EndVortexProjectileImpact(ref __state);
            return __exception;
        }
    }

    /// <summary>
    /// Aoe owns hit resolution for Fireball splashes and, on the pinned client,
    /// guards their owned hit processing through the resolver's ZNetView.IsOwner
    /// only. Completing on true and false leaves ownership, movement, collision
    /// policy, lifetime, and result-disabled followers unchanged.
    /// </summary>
    [HarmonyPatch]
    internal static class CreatureManagerUndodgeableAoeScopePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var method = CreatureHarmonyTargetResolver.FindDeclared(
                typeof(global::Aoe), "ShouldHit",
                "Undodgeable area-attack handling",
                new[] { typeof(Collider) });
            if (method != null) yield return method;
        }

        [HarmonyPriority(Priority.Last)]
        static void Prefix(
            global::Aoe __instance,
            Collider collider,
            out CreatureModifierManager.UndodgeableScopeState __state)
        {
            __state = CreatureModifierManager.BeginUndodgeableAoeScope(
                __instance, collider);
        }

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(
            Exception __exception,
            ref CreatureModifierManager.UndodgeableScopeState __state)
        {
            CreatureModifierManager.EndUndodgeableScope(ref __state);
            return __exception;
        }
    }

    /// <summary>
    /// ObjectDB.Awake and CopyOtherDB both rebuild and can clear the native
    /// alias. Their declaring postfixes republish only missing aliases after
    /// vanilla finishes, with no native ordering declaration.
    /// </summary>
    [HarmonyPatch(typeof(global::ObjectDB), nameof(global::ObjectDB.Awake))]
    internal static class CreatureManagerObjectDbAwakeStatusPatch
    {
        /// <summary>
        /// Runs after vanilla rebuilds the ObjectDB so the registered status effects are not
        /// cleared afterwards.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(global::ObjectDB __instance)
        {
            CreatureModifierManager.RegisterStatusEffects(__instance);
        }
    }

    [HarmonyPatch(
        typeof(global::ObjectDB), nameof(global::ObjectDB.CopyOtherDB))]
    internal static class CreatureManagerObjectDbCopyStatusPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(global::ObjectDB __instance)
        {
            CreatureModifierManager.RegisterStatusEffects(__instance);
        }
    }

    /// <summary>
    /// IsDodgeInvincible is base Character, but the pinned client introduces it
    /// on Player. Player scope remains first; this later pure observer adds one
    /// exact enemy-owned Undodgeable result on top of native status/stamina.
    /// </summary>
    [HarmonyPatch(
        typeof(global::Player),
        nameof(global::Player.IsDodgeInvincible))]
    internal static class CreatureManagerUndodgeableDodgeQueryPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(global::Player __instance, ref bool __result)
        {
            CreatureModifierManager.ApplyUndodgeableDodgeOverride(__instance,
                ref __result);
        }
    }

    /// <summary>Outermost strict OR around native Character damage after result-enabled followers finish.</summary>
    [HarmonyPatch(
        typeof(global::Character),
        nameof(global::Character.Damage),
        new[] { typeof(global::HitData) })]
    internal static class CreatureManagerUndodgeableDamageScopePatch
    {
        // First prefix and Last finalizer put this damage scope outermost around everything else
        // on Character.Damage.
        [HarmonyPriority(Priority.First)]
        static void Prefix(
            out CreatureModifierManager.UndodgeableDamageScopeState __state)
        {
            __state = CreatureModifierManager.BeginUndodgeableDamageScope();
        }

        [HarmonyPriority(Priority.Last)]
        static Exception Finalizer(
            Exception __exception,
            ref CreatureModifierManager.UndodgeableDamageScopeState __state)
        {
            CreatureModifierManager.EndUndodgeableDamageScope(ref __state);
            return __exception;
        }
    }

    /// <summary>
    /// Shares Vortex's exact native-dodge scope while the final Character.Damage
    /// OR remains open, after Wildblood/CM followers have completed. Exact
    /// deterministic Valheim dodge invocations therefore receive Vortex without
    /// extending it to explosions, status/internal damage, or MonoBehaviours.
    /// No native Character ordering is declared by the patch.
    /// </summary>
    [HarmonyPatch(
        typeof(global::Character),
        nameof(global::Character.Damage),
        new[] { typeof(global::HitData) })]
    internal static class CreatureManagerVortexDirectProjectileDamagePatch
    {
        // Last prefix and First finalizer nest this state innermost, inside the undodgeable damage
        // scope opened by the other Damage patch.
        [HarmonyPriority(Priority.Last)]
        static void Prefix(
            global::Character __instance,
            global::HitData hit,
            out CreatureModifierManager.VortexDirectProjectileDamageState __state)
        {
            __state = CreatureModifierManager.PrepareVortexDirectProjectileDamage(
                __instance, hit);
        }

        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(
            Exception __exception,
            ref CreatureModifierManager.VortexDirectProjectileDamageState __state)
        {
            // Restores the state even when Damage throws.
            CreatureModifierManager.RestoreVortexDirectProjectileDamage(
                ref __state);
            return __exception;
        }
    }
}
