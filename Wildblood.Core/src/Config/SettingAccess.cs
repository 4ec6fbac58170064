namespace ZalraRia.Wildblood.Config;

/// <summary>
/// One rule answers both authors: the view and the commands ask the same question of
/// the same facts.
/// </summary>
public static class SettingAccess
{
    /// <summary>Why a write is refused; <see cref="BlockReason.None"/> when it is not.</summary>
    public static BlockReason Decide(SettingScope scope, SessionFacts facts)
    {
        // The host itself, or a setting that only affects this client, is never blocked, whatever
        // the server is.
        if (facts.IsAuthority || scope == SettingScope.Local)
            return BlockReason.None;

        switch (facts.Server)
        {
            // Until the server kind is known the write is held back rather than allowed, so
            // nothing slips through before the answer arrives.
            case ServerKind.Unknown:
                return BlockReason.AuthorityPending;
            case ServerKind.Vanilla:
                return BlockReason.VanillaServer;
            case ServerKind.CrucibleWithoutWildblood:
                return BlockReason.ProductDisabled;
            default:
                // Only a server that runs the add-on reaches this branch; there the admin flag
                // alone decides.
                return facts.Admin ? BlockReason.None : BlockReason.SetByServer;
        }
    }

    /// <summary>
    /// A cheat is locked unless the server really answers for the whole product. This
    /// is independent of administration: an admin on a foreign server still gets the
    /// safe value, because an effect that needs the answer has to be safe there.
    /// </summary>
    public static bool CheatLocked(SessionFacts facts) =>
        !facts.IsAuthority && facts.Server != ServerKind.Wildblood;
}
