// Stands in for the framework's capability registry (Crucible's CapabilityRegistry): values that
// products offer by id and version, resolved by any other mod, withdrawn with their registration.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class CapabilityMetadata
    {
        public string Owner { get; }
        public string Id { get; }
        public Version Version { get; }
        internal Type Type { get; }
        internal object Value { get; }

        internal CapabilityMetadata(string owner, string id, Version version, Type type, object value)
        { Owner = owner; Id = id; Version = version; Type = type; Value = value; }
    }

    public sealed class CapabilityRegistry
    {
        private readonly List<CapabilityMetadata> entries = new List<CapabilityMetadata>();

        internal IDisposable Add(string owner, string id, Version version, Type type, object value)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Capability id is empty.", nameof(id));
            if (version == null) throw new ArgumentNullException(nameof(version));
            if (entries.Any(e => e.Owner == owner && e.Id == id && e.Version.Major == version.Major))
                throw new InvalidOperationException("Capability already offered: " + id + " " + version);
            var entry = new CapabilityMetadata(owner, id, version, type, value);
            entries.Add(entry);
            return new Lease(() => entries.Remove(entry));
        }

        /// <summary>Every provider of id, in registration order.</summary>
        public IReadOnlyList<CapabilityMetadata> Providers(string id) => entries.Where(e => e.Id == id).ToList();

        /// <summary>
        /// True when exactly one provider offers id with the same major version, at least the
        /// requested minor version, and a value of type T.
        /// </summary>
        public bool TryResolve<T>(string id, Version version, out T value)
        {
            value = default;
            var matches = entries.Where(e => e.Id == id && e.Version.Major == version.Major && e.Version >= version).ToList();
            if (matches.Count != 1 || !(matches[0].Value is T typed)) return false;
            value = typed;
            return true;
        }
    }
}
