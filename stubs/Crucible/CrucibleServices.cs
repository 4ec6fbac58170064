// Stands in for the framework's service facade (Crucible's Plugin.Services): product
// registration, the capability registry, authority operations and step-aside declarations.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class CrucibleServices
    {
        private readonly Dictionary<string, ProductRegistration> products = new Dictionary<string, ProductRegistration>(StringComparer.Ordinal);

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public OperationRegistry Operations { get; } = new OperationRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        /// <summary>Registers a product once; its registration stays until disposed.</summary>
        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (metadata == null) throw new ArgumentNullException(nameof(metadata));
            if (products.TryGetValue(metadata.Guid, out ProductRegistration existing) && existing.IsActive)
                throw new InvalidOperationException("Product already registered: " + metadata.Guid);
            var registration = new ProductRegistration(this, metadata);
            products[metadata.Guid] = registration;
            return registration;
        }

        /// <summary>The active registration of a product, or null.</summary>
        public ProductRegistration Find(string guid) =>
            guid != null && products.TryGetValue(guid, out ProductRegistration found) && found.IsActive ? found : null;
    }

    public enum MultiplayerPolicy { AllPeers }

    public sealed class ProductMetadata
    {
        public string Guid { get; }
        public string Name { get; }
        public Version Version { get; }
        public Version MinimumPeerVersion { get; }
        public Version ProtocolVersion { get; }
        public MultiplayerPolicy Policy { get; }
        public string Family { get; }

        public ProductMetadata(string guid, string name, Version version, Version minimumPeerVersion, Version protocolVersion, MultiplayerPolicy policy, string family)
        {
            Guid = guid ?? throw new ArgumentNullException(nameof(guid));
            Name = name; Version = version; MinimumPeerVersion = minimumPeerVersion; ProtocolVersion = protocolVersion;
            Policy = policy; Family = family;
        }
    }

    /// <summary>A product's handle: what it provides is withdrawn when it is disposed.</summary>
    public sealed class ProductRegistration : IDisposable
    {
        private readonly CrucibleServices services;
        private readonly List<IDisposable> owned = new List<IDisposable>();

        public ProductMetadata Metadata { get; }
        public string Guid => Metadata.Guid;
        public bool IsActive { get; private set; } = true;

        internal ProductRegistration(CrucibleServices services, ProductMetadata metadata) { this.services = services; Metadata = metadata; }

        /// <summary>Offers value under id and version to every mod that resolves them.</summary>
        public IDisposable AddCapability<T>(string id, Version version, T value)
        {
            if (!IsActive) throw new ObjectDisposedException(nameof(ProductRegistration));
            IDisposable lease = services.Capabilities.Add(Guid, id, version, typeof(T), value);
            owned.Add(lease);
            return lease;
        }

        internal void Own(IDisposable lease) => owned.Add(lease);

        public void Dispose()
        {
            if (!IsActive) return;
            IsActive = false;
            foreach (IDisposable lease in owned) lease.Dispose();
            owned.Clear();
        }
    }

    /// <summary>Runs an action once on Dispose.</summary>
    internal sealed class Lease : IDisposable
    {
        private Action release;
        internal Lease(Action release) { this.release = release; }
        public void Dispose() { Action run = release; release = null; run?.Invoke(); }
    }
}
