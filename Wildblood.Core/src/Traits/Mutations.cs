using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Traits
{
	/// <summary>
	/// Lookups over the mutation catalogue — the names, the blob ids, and the bit layout.
	/// </summary>
	public static class Mutations
	{
		/// <summary>
		/// Every mutation, in the enum's declaration order.
		/// </summary>
		public static IReadOnlyList<Mutation> InOrder { get; } = System.Array.AsReadOnly((Mutation[])System.Enum.GetValues(typeof(Mutation)));

		/// <summary>
		/// The bit a mutation takes. One per enum value, so a creature can carry them all.
		/// </summary>
		public static int Bit(Mutation mutation)
		{
			// The shift count only works below 31. Mask, Of and AllBits also assume the enum
			// values run from 0 without gaps.
			return 1 << (int)mutation;
		}

		public static int Mask(IEnumerable<Mutation> mutations)
		{
			return mutations.Aggregate(0, (mask, m) => mask | Bit(m));
		}

		/// <summary>
		/// Results come in enum order. Bits with no enum value are ignored.
		/// </summary>
		public static IReadOnlyList<Mutation> Of(int mask)
		{
			return InOrder.Where(m => (mask & Bit(m)) != 0).ToList();
		}

		/// <summary>
		/// Every mutation bit.
		/// </summary>
		public static int AllBits => (1 << InOrder.Count) - 1;

		/// <summary>
		/// The mutation's lowercase blob id.
		/// </summary>
		public static string Id(Mutation mutation)
		{
			return mutation.ToString().ToLowerInvariant();
		}

		public static bool TryParseId(string id, out Mutation mutation)
		{
			foreach (Mutation candidate in InOrder)
			{
				if (string.Equals(Id(candidate), (id ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase))
				{
					mutation = candidate;
					return true;
				}
			}
			mutation = Mutation.Mad;
			return false;
		}
	}

	/// <summary>
	/// Size-state arithmetic, so the blob decoder and the body-size code agree.
	/// </summary>
	public static class BodySize
	{
		public const float LargeRadius = 1f;

		public const float LargeLength = 3.5f;

		public const float MinHealth = 300f;

		/// <summary>
		/// Lets float rounding through: a radius of 0.99 still counts as large.
		/// </summary>
		private const float Slack = 0.01f;

		/// <summary>
		/// The mutation bits tied to a large body: Gilded and Relentless.
		/// </summary>
		public static int LargeBars
		{
			get
			{
				// Bits 10 and 11 would only be right if Gilded and Relentless keep their enum
				// values; the bits come from Bit, so they follow the enum.
				return Mutations.Bit(Mutation.Gilded) | Mutations.Bit(Mutation.Relentless);
			}
		}

		/// <summary>
		/// A body with enough health that reaches the large radius or the large length.
		/// </summary>
		public static bool IsLarge(float radius, float length, float baseHealth)
		{
			// Health is required in every case. Either size alone is enough, e.g. radius 0.5 with
			// length 3.49 and 300 health is large.
			return baseHealth >= MinHealth && (radius >= LargeRadius - Slack || length >= LargeLength - Slack);
		}
	}
}
