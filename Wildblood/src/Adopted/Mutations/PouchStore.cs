using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Wildblood.Adopted.Traits;
using ZalraRia.Wildblood.Transfers;

namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// What a Thieving creature carries: the items it took, each with the request that gave it,
    /// stored on its ZDO as the exact item bytes the victim sent.
    /// </summary>
    public static class PouchStore
    {
        private const int Version = 1;

        public sealed class Entry
        {
            public ItemDrop.ItemData Item;
            /// <summary>The peer that asked the creature to take the item.</summary>
            public long StealerId;
            public int StealCounter;
            public string Root = "";
            internal byte[] Bytes = Array.Empty<byte>();
        }

        /// <summary>The item exactly as it was sent; its hash is the theft's fingerprint.</summary>
        public static byte[] ItemBytes(Entry entry) => (byte[])entry.Bytes.Clone();

        /// <summary>The pouch as stored; a pouch that does not read holds nothing.</summary>
        public static List<Entry> Load(ZDO zdo)
        {
            var entries = new List<Entry>();
            byte[] data = zdo?.GetByteArray(TraitKeys.Pouch.GetStableHashCode());
            if (data == null || data.Length == 0) return entries;
            try
            {
                var pkg = new ZPackage(data);
                if (pkg.ReadInt() != Version) return entries;
                for (int count = pkg.ReadInt(); count > 0; count--)
                {
                    var entry = new Entry { StealerId = pkg.ReadLong(), StealCounter = pkg.ReadInt(), Root = pkg.ReadString(), Bytes = pkg.ReadByteArray() };
                    entry.Item = ItemOf(entry.Bytes);
                    if (entry.Item != null) entries.Add(entry);
                }
            }
            catch (Exception)
            {
                entries.Clear();
            }
            return entries;
        }

        /// <summary>The pouch holds the theft's item with exactly this fingerprint.</summary>
        public static bool HoldsExact(List<Entry> pouch, string root, string fingerprint) =>
            pouch.Any(entry => entry.Root == root && TheftMetadata.Hash(entry.Bytes) == fingerprint);

        internal static void Add(ZDO zdo, long stealer, int counter, string root, byte[] item)
        {
            List<Entry> entries = Load(zdo);
            entries.Add(new Entry { StealerId = stealer, StealCounter = counter, Root = root, Bytes = item });
            Save(zdo, entries);
        }

        internal static void Save(ZDO zdo, List<Entry> entries)
        {
            var pkg = new ZPackage();
            pkg.Write(Version);
            pkg.Write(entries.Count);
            foreach (Entry entry in entries)
            {
                pkg.Write(entry.StealerId);
                pkg.Write(entry.StealCounter);
                pkg.Write(entry.Root ?? "");
                pkg.Write(entry.Bytes);
            }
            TraitKeys.MigrateAuxiliary(zdo);
            zdo.Set(TraitKeys.Pouch, pkg.GetArray());
        }

        /// <summary>Reads the item back from the bytes ItemData.Save wrote; null when it does not read.</summary>
        internal static ItemDrop.ItemData ItemOf(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            var item = new ItemDrop.ItemData();
            item.Load(new ZPackage(bytes));
            return item.m_dropPrefab != null ? item : null;
        }
    }
}
