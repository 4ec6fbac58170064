// Stands in for the framework's configuration authority (Crucible's CyribexAuthority,
// AuthorityDecision and the scope, source and block-reason enums): who may write a product's
// settings in the current session and whose value is in force.
namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Local, Server, ServerAuthoritative, World, Product, Cheat }

    public enum ConfigValueSource { Local, Server, FileLocked }

    public enum ConfigBlockReason { None, NoCrucible, NoBrain, NoWorldMode, NotAdmin, Standalone }

    public readonly struct AuthorityDecision
    {
        public bool Allowed { get; }
        public bool RequiresServerAmendment { get; }
        public bool ProductActive { get; }
        public ConfigValueSource Source { get; }
        internal ConfigBlockReason Reason { get; }

        internal AuthorityDecision(bool allowed, bool requiresServerAmendment, bool productActive, ConfigValueSource source, ConfigBlockReason reason)
        { Allowed = allowed; RequiresServerAmendment = requiresServerAmendment; ProductActive = productActive; Source = source; Reason = reason; }
    }

    public static class CyribexAuthority
    {
        /// <summary>
        /// Active when the framework runs, the product is registered (the authority in this process
        /// has its brain) and a world is loaded.
        /// </summary>
        public static bool ProductActive(string product, out ConfigBlockReason reason)
        {
            reason = !Plugin.IsReady ? ConfigBlockReason.NoCrucible
                : Plugin.Services.Find(product) == null ? ConfigBlockReason.NoBrain
                : !Plugin.Session.AuthorityReady ? ConfigBlockReason.NoWorldMode
                : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }

        /// <summary>
        /// Local settings are always the peer's own. Cheats are locked to their file value unless the
        /// product is active here. Shared scopes follow the authority: it writes directly, an admin
        /// elsewhere needs a server amendment, anyone else is refused.
        /// </summary>
        public static AuthorityDecision Decide(string product, ConfigScope scope, bool amend = false)
        {
            bool active = ProductActive(product, out ConfigBlockReason reason);
            SessionSnapshot session = Plugin.Session;
            if (scope == ConfigScope.Local) return new AuthorityDecision(true, false, active, ConfigValueSource.Local, ConfigBlockReason.None);
            if (scope == ConfigScope.Cheat)
                return active ? new AuthorityDecision(true, false, true, ConfigValueSource.Local, reason)
                    : new AuthorityDecision(false, false, false, ConfigValueSource.FileLocked, reason);
            if (!active) return new AuthorityDecision(false, false, false, ConfigValueSource.Server, reason);
            if (session.IsAuthority) return new AuthorityDecision(true, false, true, ConfigValueSource.Local, reason);
            return session.IsAdmin ? new AuthorityDecision(true, true, true, ConfigValueSource.Server, reason)
                : new AuthorityDecision(false, false, true, ConfigValueSource.Server, ConfigBlockReason.NotAdmin);
        }
    }
}
