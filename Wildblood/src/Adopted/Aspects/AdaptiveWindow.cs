/*
 * Keeps a queue of timed damage amounts by adaptive type and reports which type led within a
 * sliding window. Dominant drops expired entries from the front, re-sums all totals and picks the
 * largest, keeping the current type on ties.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Wildblood.Adopted.Aspects;

internal sealed class AdaptiveWindow
{
	private readonly Queue<Entry> _entries = new();
	private readonly float[] _totals = new float[9];

	public void Add(float time, AdaptiveType type, float amount)
	{
		if (type == AdaptiveType.None || !(amount > 0f)) return;
		_entries.Enqueue(new(time, type, amount));
	}

	public void Clear() => _entries.Clear();

	/// <summary>Returns strict dominance with current-type tie priority.</summary>
	public AdaptiveType Dominant(float now, float window, AdaptiveType current)
	{
		if (window <= 0f) Clear();
		while (_entries.Count > 0 && _entries.Peek().Time < now - window)
			_entries.Dequeue();
		Sum();
		return Pick(current);
	}

	private void Sum()
	{
		Array.Clear(_totals, 0, _totals.Length);
		foreach (Entry entry in _entries) _totals[(int)entry.Type] += entry.Amount;
	}

	private AdaptiveType Pick(AdaptiveType current)
	{
		var picked = AdaptiveType.None;
		float winner = 0f;
		for (int type = 1; type <= 8; type++) if (_totals[type] > winner)
		{
			picked = (AdaptiveType)type;
			winner = _totals[type];
		}
		// With current at 5 and another type at 5, the strict loop picks the other, but current
		// wins the tie; when every total is 0, None is returned.
		return winner > 0f && _totals[(int)current] >= winner ? current : picked;
	}

	private readonly struct Entry(float time, AdaptiveType type, float amount)
	{
		public readonly float Time = time;
		public readonly AdaptiveType Type = type;
		public readonly float Amount = amount;
	}
}
