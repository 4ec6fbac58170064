using System.Collections.Generic;
using ZalraRia.Wildblood.Adopted.Util;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Mutations;

/// <summary>
/// A bounded log of patches laid down on one creature, carried on its ZDO so every peer can see them.
/// </summary>
internal static class GroundTrail
{
    private const int MaxCount = 64;

    public struct Drop
    {
        public long Id;
        public Vector3 Pos;
        public long TimeMs;
    }

    public static void Read(ZDO zdo, string key, List<Drop> into)
    {
        into.Clear();
        var data = zdo?.GetByteArray(key);
        // A missing ZDO, an absent key or an empty array leaves the list empty.
        if (data == null || data.Length == 0) return;
        var pkg = new ZPackage(data);
        // A stored count above 64 reads only the first 64 entries, so a long array cannot make
        // this loop run on.
        var count = Mathf.Min(pkg.ReadInt(), MaxCount);
        for (var i = 0; i < count; i++)
            into.Add(new Drop { Id = pkg.ReadLong(), Pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()), TimeMs = pkg.ReadLong() });
    }

    public static void Write(ZDO zdo, string key, List<Drop> drops)
    {
        var pkg = new ZPackage();
        // The layout is the count, then id, x, y, z and time for each drop; Read expects exactly
        // this order.
        pkg.Write(drops.Count);
        foreach (var d in drops)
        {
            pkg.Write(d.Id);
            pkg.Write(d.Pos.x);
            pkg.Write(d.Pos.y);
            pkg.Write(d.Pos.z);
            pkg.Write(d.TimeMs);
        }
        zdo.Set(key, pkg.GetArray());
    }

    /// <summary>Drops patches past <paramref name="life"/> seconds and keeps the newest <paramref name="keep"/>.</summary>
    public static void Trim(List<Drop> drops, float life, int keep)
    {
        // Walks backwards so RemoveAt does not skip the entry after each one removed.
        for (var i = drops.Count - 1; i >= 0; i--)
            if (NetTime.SecondsSince(drops[i].TimeMs) >= life) drops.RemoveAt(i);
        // The front entries are treated as oldest: with 10 entries and keep 6, the first 4 go.
        if (drops.Count > keep) drops.RemoveRange(0, drops.Count - keep);
    }

    /// <summary>Allocates a value from a per-source counter on the creature's ZDO.</summary>
    public static long NextId(ZDO zdo, string seqKey)
    {
        // The first id on a fresh ZDO is 1, and every call stores the next one.
        var id = zdo.GetLong(seqKey, 1);
        zdo.Set(seqKey, id + 1);
        return id;
    }

    /// <summary>Reads the counter stored under <paramref name="seqHash"/>.</summary>
    public static long Seq(ZDO zdo, int seqHash) => zdo.GetLong(seqHash);
}
