namespace ZalraRia.Wildblood.Config
{
    /// <summary>The session as the server the player is on reports
    /// it, and who may edit it—`ServerMayEdit` and the `/wb`
    /// dispatcher read the same value.</summary>
    public readonly struct SessionFacts
    {
        public SessionFacts(SessionKind kind, ServerKind server, bool admin)
        {
            Kind = kind;
            Server = server;
            Admin = admin;
        }

        public SessionKind Kind { get; }
        public ServerKind Server { get; }
        public bool Admin { get; }

        /// <summary>
        /// Only a remote client lacks authority. Single player and the other session kinds hold it.
        /// </summary>
        public bool IsAuthority => Kind != SessionKind.RemoteClient;

        /// <summary>
        /// Single player counts as a Wildblood server with admin rights.
        /// </summary>
        public static SessionFacts SinglePlayer { get; }
            = new SessionFacts(SessionKind.SinglePlayer, ServerKind.Wildblood, true);
    }
}
