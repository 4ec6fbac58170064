/*
 * Declares six enums, each numbered from zero in declared order, so the first member of each is
 * its default value.
 */
namespace ZalraRia.Wildblood.Config
{
    public enum ValueSource { World, Config, Default }
    public enum BlockReason { None, SetByServer, VanillaServer, ProductDisabled, NotAdmin, AuthorityPending }
    public enum SessionKind { SinglePlayer, Host, DedicatedServer, RemoteClient }
    public enum SettingScope { Local, ServerAuthoritative, Cheat, World }
    public enum ServerKind { Unknown, Vanilla, CrucibleWithoutWildblood, Wildblood }
    public enum KarmaMode { Off, KarmaLevelAndEnforcer, KarmaLevelOnly, EnforcerOnly }
}
