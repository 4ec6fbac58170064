using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// Identity of a potion a pouch handed to its player. Derived, never
    /// stored: one derivation, identical everywhere, so the disk and the wire can
    /// never disagree about it (both derive from PouchDropKeys).
    /// </summary>
    public static class PouchDropKeys
    {
        /// <summary>
        /// Exact: no content in the frame is elided from the hash, and the length
        /// prefix keeps adjacent variable-length fields from colliding. Item is the
        /// marked record's own bytes.
        /// </summary>
        public static string Entry(long sourceUser, uint sourceId, long stealer, int counter, string root,
            byte[] item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            using var sha = SHA256.Create();
            using var frame = new MemoryStream();
            using (var w = new BinaryWriter(frame, Encoding.UTF8, true))
            {
                // The domain string keeps this hash separate from other SHA-256 uses over similar
                // fields.
                w.Write("wb.pouch.drop.v1");
                w.Write(sourceUser);
                w.Write(sourceId);
                w.Write(stealer);
                w.Write(counter);
                // A null root hashes the same as an empty one.
                w.Write(root ?? "");
                w.Write(item.Length);
                w.Write(item);
            }
            return Hex(sha.ComputeHash(frame.ToArray()));
        }

        /// <summary>
        /// Example: bytes {0xAB, 0x01} become "ab01".
        /// </summary>
        internal static string Hex(byte[] bytes) =>
            BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        /// <summary>
        /// Only 64 lowercase hex characters are accepted, which is exactly the form Hex produces.
        /// </summary>
        public static bool IsKey(string value) =>
            value is { Length: 64 } && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }

    /// <summary>
    /// The markers pouches currently hold: a versioned list of distinct drop keys.
    ///
    /// A pouch can carry the full catalogue, so the marker is kept at this
    /// deliberately small bound.
    /// </summary>
    public static class PouchDropMarker
    {
        public const int MaxKeys = 64;

        public static byte[] Encode(System.Collections.Generic.IEnumerable<string> keys)
        {
            var list = keys.ToList();
            // Keys must be distinct under ordinal comparison, so duplicates are refused at encode
            // time rather than dropped.
            if (list.Count > MaxKeys || list.Any(k => !PouchDropKeys.IsKey(k))
                                   || list.Distinct(StringComparer.Ordinal).Count() != list.Count)
            {
                throw new InvalidDataException("Pouch drop marker.");
            }
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(1);
                w.Write(list.Count);
                foreach (var key in list) w.Write(key);
            }
            return ms.ToArray();
        }

        public static System.Collections.Generic.IReadOnlyList<string> Decode(byte[] bytes)
        {
            // Null or empty bytes decode to an empty list, so a pouch with no marker reads as
            // having no keys.
            if (bytes == null || bytes.Length == 0) return Array.Empty<string>();
            // Example: 8 + 64 * 65 = 4168 bytes. Each key takes 1 length byte and 64 characters.
            if (bytes.Length > (4 + 4) + MaxKeys * (1 + 64)) // 64 length-prefixed 64-byte keys + version + count
                throw new InvalidDataException("Pouch drop marker exceeds its bound.");
            using var r = new BinaryReader(new MemoryStream(bytes, false), Encoding.UTF8);
            try
            {
                if (r.ReadInt32() != 1) throw new InvalidDataException("Pouch drop marker version.");
                var count = r.ReadInt32();
                if (count < 0 || count > MaxKeys) throw new InvalidDataException("Pouch drop marker count.");
                var keys = new System.Collections.Generic.List<string>(count);
                for (var i = 0; i < count; i++)
                {
                    var key = r.ReadString();
                    if (!PouchDropKeys.IsKey(key) || keys.Contains(key))
                        throw new InvalidDataException("Pouch drop marker key.");
                    keys.Add(key);
                }
                // Trailing bytes after the last key make the whole marker invalid.
                if (r.BaseStream.Position != bytes.Length) throw new InvalidDataException("Pouch drop marker trailing data.");
                return keys;
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException("Pouch drop marker truncated.");
            }
        }
    }
}
