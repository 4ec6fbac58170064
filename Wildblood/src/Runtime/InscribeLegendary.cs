/*
 * Passes a creature reward to a capability looked up by name and version 1.0 on each call; when no
 * provider resolves, the offer quietly does nothing.
 */
using System;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Wildblood.Runtime {

/// <summary>Optional legendary reward: offers a creature to the Inscribe capability when one is registered.</summary>
internal static class InscribeLegendary {

	internal const string Capability = "cyribex.inscribe.legendary_reward";
	static readonly Version Version = new(1, 0);

	internal static void Offer(string source, string creaturePrefab, Vector3 position) {
		try {
			// A null prefab reaches the provider as an empty string, and any exception is logged
			// as a warning and dropped.
			if (ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve(
					Capability, Version, out Func<string, string, Vector3, bool> offer) && offer != null)
				offer(source, creaturePrefab ?? "", position);
		} catch (Exception e) {
			Plugin.NativeLogger?.LogWarning("Inscribe legendary reward skipped: " + e.Message);
		}
	}
}
}
