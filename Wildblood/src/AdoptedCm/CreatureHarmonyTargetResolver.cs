/*
 * Finds methods declared directly on a type to serve as optional Harmony patch targets, returning
 * null instead of throwing when no single method fits. FindDeclared handles an explicit parameter
 * list itself and otherwise hands off to FindUniqueDeclared, which matches by name alone. Both
 * write warnings through the plugin logger, which throws if it is not ready yet.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ZalraRia.Wildblood.AdoptedCm
{
    internal static class CreatureHarmonyTargetResolver
    {
        internal static MethodInfo FindDeclared(
            Type declaringType,
            string methodName,
            string feature,
            Type[] argumentTypes = null,
            bool warnIfMissing = true)
        {
            // With an explicit signature, only that exact overload is accepted; a missing one logs
            // a warning and returns null.
            if (argumentTypes != null)
            {
                // An empty array asks for the parameterless overload; only a null array switches
                // to the name-only search below.
                var method = AccessTools.DeclaredMethod(
                    declaringType, methodName, argumentTypes);
                if (method is null && warnIfMissing)
                {
                    // Type.Name drops namespaces, so int and string arguments render as "(Int32,
                    // String)".
                    string signatureText = "(" + string.Join(
                        ", ", argumentTypes.Select(type => type.Name)) + ")";
                    CreatureManagerPlugin.Log.LogWarning(
                        "Could not find optional Harmony target "
                        + $"{declaringType.FullName}.{methodName}{signatureText}; "
                        + $"{feature} may be incomplete for this game version.");
                }
                return method;
            }

            // The feature text only labels warnings and has no effect on which method is chosen.
            return FindUniqueDeclared(declaringType, methodName, feature,
                warnIfMissing);
        }

        internal static MethodInfo FindUniqueDeclared(
            Type declaringType,
            string methodName,
            string feature,
            bool warnIfMissing = true)
        {
            // Only methods declared on the type itself count; inherited methods are excluded by
            // DeclaredOnly.
            var candidates = declaringType.GetMethods(
                System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.DeclaredOnly)
                .Where(method => method.Name == methodName)
                .ToArray();

            // Zero or several matches both return null. With several, an overload is never chosen
            // arbitrarily, and a warning is logged even when warnIfMissing is false.
            if (candidates.Length == 1) return candidates[0];
            if (candidates.Length == 0)
            {
                if (warnIfMissing)
                {
                    CreatureManagerPlugin.Log.LogWarning(
                    "Could not find optional Harmony target "
                    + $"{declaringType.FullName}.{methodName}; "
                    + $"{feature} may be incomplete for this game version.");
                }
                return null;
            }

            // Each candidate's parameter list is rendered for the log, so overloads Foo(int) and
            // Foo(float, bool) appear as "(Int32), (Single, Boolean)".
            string signatures = string.Join(", ", candidates.Select(method =>
                "(" + string.Join(", ", method.GetParameters()
                    .Select(parameter => parameter.ParameterType.Name)) + ")"));
            CreatureManagerPlugin.Log.LogWarning(
                $"Found {candidates.Length} optional Harmony targets named "
                + $"{declaringType.FullName}.{methodName} "
                + $"with signatures {signatures}; refusing to select an overload "
                + $"implicitly, so {feature} is disabled.");
            // Callers must treat null as "do not patch", whether the name was absent or ambiguous.
            return null;
        }
    }
}
