using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Wildblood.Adopted.Tally
{
    /// <summary>
    /// The damage each player dealt to a boss that died. Latest is the last board this client
    /// received.
    /// </summary>
    internal sealed class BossBoard
    {
        /// <summary>Rows a board carries at most, highest damage first.</summary>
        internal const int MaxRows = 128;

        public static BossBoard Latest { get; private set; }

        /// <summary>The boss's name as the game names it, to be localized by the reader.</summary>
        public string BossName { get; }
        public IReadOnlyList<DamageTally.Entry> Entries { get; }

        internal BossBoard(string bossName, IEnumerable<DamageTally.Entry> entries)
        {
            BossName = bossName ?? "";
            Entries = entries.OrderByDescending(row => row.Damage).ThenBy(row => row.Id).Take(MaxRows).ToArray();
        }

        internal static void Receive(BossBoard board) => Latest = board;

        public static void Forget() => Latest = null;

        internal void Write(ZPackage package)
        {
            package.Write(BossName);
            package.Write(Entries.Count);
            foreach (DamageTally.Entry row in Entries)
            {
                package.Write(row.Id);
                package.Write(row.Name);
                package.Write(row.Damage);
            }
        }

        /// <summary>Null when the package holds no well-formed board.</summary>
        internal static BossBoard Read(ZPackage package)
        {
            string name = package.ReadString();
            int count = package.ReadInt();
            if (count < 0 || count > MaxRows) return null;
            var rows = new List<DamageTally.Entry>(count);
            for (int i = 0; i < count; i++)
            {
                var row = new DamageTally.Entry { Id = package.ReadLong(), Name = package.ReadString(), Damage = package.ReadSingle() };
                if (!(row.Damage >= 0f) || float.IsInfinity(row.Damage)) return null;
                rows.Add(row);
            }
            return new BossBoard(name, rows);
        }
    }
}
