using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>The painted sky of a Nightfall storm: day light fades into night by the blend.</summary>
internal static class NightfallLook
{
	/// <summary>
	/// Dims the day, morning and evening light and raises the night's by the amount, and returns the
	/// day fraction to show: the real one moved toward the nearest midnight by the same amount.
	/// </summary>
	public static float Apply(EnvMan env, float amount, ref EnvSetup setup, ref float dayInt,
		ref float nightInt, ref float morningInt, ref float eveningInt)
	{
		amount = Mathf.Clamp01(amount);
		dayInt *= 1f - amount;
		morningInt *= 1f - amount;
		eveningInt *= 1f - amount;
		nightInt = Mathf.Lerp(nightInt, 1f, amount);
		float real = env.m_smoothDayFraction;
		return Mathf.Lerp(real, real < 0.5f ? 0f : 1f, amount);
	}
}
