namespace ZalraRia.Wildblood.Adopted.Runtime
{
    /// <summary>
    /// The groups of game RPC names Wildblood registers; each group is leased and released as one
    /// by NativeRpcOwnership.
    /// </summary>
    internal enum NativeRpcOwner
    {
        BossAbandon,
        BossBoard,
        BossCredit,
        BossHints,
        BossRecall,
        BossRefundDelivery,
        CMKarma,
        CMModifierCharacter,
        CMModifierEffects,
        CreatureHowl,
        LuckPlayer,
        StealReply,
        TheftStatus,
    }
}
