using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZalraRia.Wildblood.Adopted.Tally
{
    /// <summary>
    /// The damage players deal to bosses. The boss's owner counts each blow and sends its counts
    /// to the server every few seconds and at the boss's death; the server keeps each boss's
    /// totals until the boss dies and its board is published.
    /// </summary>
    internal static class DamageTally
    {
        /// <summary>One player's damage to one boss.</summary>
        internal sealed class Entry
        {
            public long Id;
            public string Name = "";
            public float Damage;
        }

        /// <summary>Seconds between two sends of counted damage.</summary>
        const float Interval = 2f;

        static readonly Dictionary<ZDOID, Dictionary<long, Entry>> unsent = new Dictionary<ZDOID, Dictionary<long, Entry>>();
        static readonly Dictionary<ZDOID, Dictionary<long, Entry>> totals = new Dictionary<ZDOID, Dictionary<long, Entry>>();
        static float due;

        /// <summary>Counts a blow of a player on a boss, here at the boss's owner.</summary>
        internal static void Add(Character boss, Player player, float damage)
        {
            ZDOID id = boss.GetZDOID();
            if (id.IsNone() || player == null || !(damage > 0f) || float.IsInfinity(damage)) return;
            Count(unsent, id, player.GetPlayerID(), player.GetPlayerName(), damage);
        }

        static void Count(Dictionary<ZDOID, Dictionary<long, Entry>> table, ZDOID boss, long id, string name, float damage)
        {
            if (!table.TryGetValue(boss, out var rows)) table[boss] = rows = new Dictionary<long, Entry>();
            if (!rows.TryGetValue(id, out Entry entry)) rows[id] = entry = new Entry { Id = id };
            // The latest name a player is seen under is the one shown.
            entry.Name = name ?? "";
            entry.Damage += damage;
        }

        /// <summary>Sends what was counted once the interval since the last send has passed.</summary>
        internal static void FlushDue(float now)
        {
            if (unsent.Count == 0 || now < due) return;
            due = now + Interval;
            foreach (ZDOID boss in unsent.Keys.ToList()) Send(boss, "", false);
        }

        /// <summary>The boss died here: its last counts go to the server with its name, which closes its board.</summary>
        internal static void Defeated(Character boss)
        {
            ZDOID id = boss.GetZDOID();
            if (!id.IsNone()) Send(id, boss.m_name, true);
        }

        static void Send(ZDOID boss, string name, bool defeated)
        {
            List<Entry> rows = unsent.TryGetValue(boss, out var counted) ? counted.Values.ToList() : new List<Entry>();
            // Counts that could not be sent stay for the next try.
            if (BossCredit.Send(boss, name, defeated, rows)) unsent.Remove(boss);
        }

        /// <summary>Server: adds a credit to the boss's totals.</summary>
        internal static void Credit(ZDOID boss, IEnumerable<Entry> rows)
        {
            foreach (Entry row in rows) Count(totals, boss, row.Id, row.Name, row.Damage);
        }

        /// <summary>Server: takes the boss's totals away, for its board.</summary>
        internal static List<Entry> Close(ZDOID boss)
        {
            if (!totals.TryGetValue(boss, out var rows)) return new List<Entry>();
            totals.Remove(boss);
            return rows.Values.ToList();
        }

        internal static void Reset()
        {
            unsent.Clear();
            totals.Clear();
            due = 0f;
        }
    }
}
