namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>Reads and scales one adaptive type's share of a hit.</summary>
internal static class AdaptiveTypes
{
	/// <summary>Multiplies only the hit's damage of that type; None leaves the hit as it is.</summary>
	public static void Scale(HitData hit, AdaptiveType type, float factor)
	{
		switch (type)
		{
			case AdaptiveType.Blunt: hit.m_damage.m_blunt *= factor; break;
			case AdaptiveType.Slash: hit.m_damage.m_slash *= factor; break;
			case AdaptiveType.Pierce: hit.m_damage.m_pierce *= factor; break;
			case AdaptiveType.Fire: hit.m_damage.m_fire *= factor; break;
			case AdaptiveType.Frost: hit.m_damage.m_frost *= factor; break;
			case AdaptiveType.Lightning: hit.m_damage.m_lightning *= factor; break;
			case AdaptiveType.Poison: hit.m_damage.m_poison *= factor; break;
			case AdaptiveType.Spirit: hit.m_damage.m_spirit *= factor; break;
		}
	}

	/// <summary>The amount of one type in a set of damage.</summary>
	public static float Of(HitData.DamageTypes damage, AdaptiveType type) => type switch
	{
		AdaptiveType.Blunt => damage.m_blunt,
		AdaptiveType.Slash => damage.m_slash,
		AdaptiveType.Pierce => damage.m_pierce,
		AdaptiveType.Fire => damage.m_fire,
		AdaptiveType.Frost => damage.m_frost,
		AdaptiveType.Lightning => damage.m_lightning,
		AdaptiveType.Poison => damage.m_poison,
		AdaptiveType.Spirit => damage.m_spirit,
		_ => 0f,
	};
}
