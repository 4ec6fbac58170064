using System;
using HarmonyLib;
using ZalraRia.Wildblood.Adopted.Mutations;
using ZalraRia.Wildblood.AdoptedLibs.PatchGuard;

namespace ZalraRia.Wildblood.Adopted.Patches
{
	/// <summary>
	/// A thief removed from the world alive (despawned, or eaten whole) drops its pouch where it
	/// stood, as it would at death. Where an entry cannot be recorded yet, the thief and its pouch
	/// are kept, so a later removal or death drops it.
	/// </summary>
	[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
	public static class ThievingDespawnPatch
	{
		private static bool Prefix(UnityEngine.GameObject go)
		{
			Character thief = go != null ? go.GetComponent<Character>() : null;
			if (thief == null || thief.IsDead() || thief.m_nview == null || !thief.m_nview.IsValid() || !thief.m_nview.IsOwner())
				return true;
			try
			{
				ZDO zdo = thief.m_nview.GetZDO();
				var pouch = PouchStore.Load(zdo);
				return pouch.Count == 0 || PouchDrop.DropAll(pouch, thief.transform.position, zdo.m_uid, zdo, false);
			}
			catch (Exception e)
			{
				Guard.Report(e, "ZNetScene.Destroy thief's pouch");
				return true;
			}
		}
	}
}
