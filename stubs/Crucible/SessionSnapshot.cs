// Stands in for the framework's session facts (Crucible's SessionSnapshot and SessionRole), taken
// from the game stand-in's network (ZNet) and world. Generation bumps on every change of network
// instance, world or role, so each world load is a new session with a new SessionId. The player
// who hosts the world is its admin.
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public enum SessionRole { None, Unavailable, Client, Host, DedicatedServer }

    /// <summary>One immutable set of session facts; callers keep it and compare later.</summary>
    public sealed class SessionSnapshot
    {
        internal static readonly SessionSnapshot Unavailable = new SessionSnapshot(0, SessionRole.Unavailable, 0, "", false, false, false);

        public long Generation { get; }
        public SessionRole Role { get; }
        public long WorldId { get; }
        public string SessionId { get; }
        public bool AuthorityReady { get; }
        public bool IsAuthority { get; }
        public bool IsAdmin { get; }

        internal SessionSnapshot(long generation, SessionRole role, long worldId, string sessionId, bool authorityReady, bool isAuthority, bool isAdmin)
        {
            Generation = generation; Role = role; WorldId = worldId; SessionId = sessionId;
            AuthorityReady = authorityReady; IsAuthority = isAuthority; IsAdmin = isAdmin;
        }
    }

    /// <summary>Reads the game each time and starts a new generation when the session changes.</summary>
    internal static class SessionTracker
    {
        private static SessionSnapshot current = new SessionSnapshot(0, SessionRole.None, 0, "", false, false, false);
        private static ZNet network;
        private static World world;

        internal static SessionSnapshot Current()
        {
            ZNet net = ZNet.instance;
            SessionRole role = net == null ? SessionRole.None : net.IsDedicated() ? SessionRole.DedicatedServer : net.IsServer() ? SessionRole.Host : SessionRole.Client;
            bool ready = net != null && ZNet.m_world != null && net.GetWorldUID() != 0;
            long worldId = ready ? net.GetWorldUID() : 0;
            if (!ReferenceEquals(net, network) || !ReferenceEquals(ZNet.m_world, world) || role != current.Role || worldId != current.WorldId)
            {
                network = net; world = ZNet.m_world;
                current = new SessionSnapshot(current.Generation + 1, role, worldId, role == SessionRole.None ? "" : Guid.NewGuid().ToString("N"),
                    ready, ready && net.IsServer(), role == SessionRole.Host);
            }
            return current;
        }
    }
}
