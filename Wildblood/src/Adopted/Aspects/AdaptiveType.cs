namespace ZalraRia.Wildblood.Adopted.Aspects;

/// <summary>The damage types an Adaptive boss can harden against; None is no adaptation.</summary>
public enum AdaptiveType
{
	None,
	Blunt,
	Slash,
	Pierce,
	Fire,
	Frost,
	Lightning,
	Poison,
	Spirit,
}
