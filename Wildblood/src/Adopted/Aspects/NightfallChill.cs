namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>
/// The storm's cold: while the local player's surroundings are weighed, the current environment
/// counts as freezing, and it is put back right after.
/// </summary>
internal static class NightfallChill
{
	private static EnvSetup _chilled;

	/// <summary>True when it turned the environment freezing, so End must put it back.</summary>
	public static bool Begin()
	{
		EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
		if (env == null || env.m_isFreezing) return false;
		env.m_isFreezing = true;
		_chilled = env;
		return true;
	}

	public static void End()
	{
		if (_chilled != null) _chilled.m_isFreezing = false;
		_chilled = null;
	}
}
