namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>The other half of a Tethered pair.</summary>
internal static class TetherPair
{
	/// <summary>
	/// Whether the partner still stands: its object exists and has health left. No partner, or one
	/// whose object is gone, does not.
	/// </summary>
	public static bool Standing(ZDOID partner)
	{
		if (partner == ZDOID.None || ZDOMan.instance == null) return false;
		ZDO zdo = ZDOMan.instance.GetZDO(partner);
		return zdo != null && zdo.IsValid() && zdo.GetFloat(ZDOVars.s_health, 1f) > 0f;
	}
}
