// Stands in for the framework's cross-mod contracts (Crucible's ZalraRia.Cyribex.Contracts):
// feature ownership (a product offers Func<bool> under FeatureOwnerContract.Id(feature) while it
// owns the feature; FeatureLink asks whether anyone does) and the shared menu that products add
// rows to (MeadworksMenu; a host lists the rows and chooses one as the player would).
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Cyribex.Contracts
{
    public static class FeatureOwnerContract
    {
        public static Version ContractVersion { get; } = new Version(1, 0);

        public static string Id(string feature) =>
            "cyribex.feature_owner." + (string.IsNullOrEmpty(feature) ? throw new ArgumentException("Feature is empty.", nameof(feature)) : feature);
    }

    public sealed class FeatureLink
    {
        public string Id { get; }
        public FeatureLink(string id) { Id = id ?? throw new ArgumentNullException(nameof(id)); }

        /// <summary>True when a provider of the feature says it owns it now; owner is its product.</summary>
        public bool TryOwned(CapabilityRegistry registry, out string owner)
        {
            owner = null;
            foreach (CapabilityMetadata provider in registry.Providers(Id))
                if (provider.Version.Major == FeatureOwnerContract.ContractVersion.Major && provider.Value is Func<bool> owns && owns())
                {
                    owner = provider.Owner;
                    return true;
                }
            return false;
        }
    }

    public static class MeadworksMenu
    {
        public sealed class Row
        {
            public string Id { get; internal set; }
            public Func<string> Label { get; internal set; }
            public Action Open { get; internal set; }
            public Func<bool> Available { get; internal set; }
            public int Order { get; internal set; }
        }

        private static readonly List<Row> rows = new List<Row>();

        /// <summary>The menu's rows in display order.</summary>
        public static IReadOnlyList<Row> Rows => rows.OrderBy(r => r.Order).ThenBy(r => r.Id, StringComparer.Ordinal).ToList();

        public static IDisposable Register(string id, Func<string> label, Action open, Func<bool> available, int order = 100)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("Menu id is empty.", nameof(id));
            if (rows.Any(r => r.Id == id)) throw new InvalidOperationException("Menu row already registered: " + id);
            var row = new Row { Id = id, Label = label, Open = open ?? throw new ArgumentNullException(nameof(open)), Available = available, Order = order };
            rows.Add(row);
            return new Lease(() => rows.Remove(row));
        }

        /// <summary>Host: the player picks a row; nothing happens when it is unavailable.</summary>
        public static bool Choose(string id)
        {
            Row row = rows.FirstOrDefault(r => r.Id == id);
            if (row == null || (row.Available != null && !row.Available())) return false;
            row.Open();
            return true;
        }
    }
}
