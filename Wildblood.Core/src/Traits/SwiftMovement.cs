using System;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// The Swift modifier's movement bonus.
	/// </summary>
	public static class SwiftMovement
	{
		/// <summary>
		/// The bonus a Swift creature reads: 0 when off (or on a NaN read), otherwise the power
		/// clamped to the range 0 to 1.
		/// </summary>
		public static float Bonus(bool swift, float power)
		{
			if (!swift || float.IsNaN(power))
			{
				return 0f;
			}
			// Out-of-range powers are pulled in: 1.5 gives 1 and -0.2 gives 0.
			return Math.Clamp(power, 0f, 1f);
		}

		/// <summary>
		/// Whether the move speed stamped on the unit still matches the current power.
		/// </summary>
		public static bool NeedsReapply(float applied, float current)
		{
			// The tolerance stops float noise from triggering a reapply every time the power is
			// read.
			return Math.Abs(applied - current) > 0.0001f;
		}
	}
}
