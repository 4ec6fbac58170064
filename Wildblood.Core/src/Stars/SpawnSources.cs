using ZalraRia.Wildblood.Config;

namespace ZalraRia.Wildblood.Stars;

/// <summary>
/// Classifying spawn sources for the star roller.
/// </summary>
public static class SpawnSources
{
    /// <summary>Whether a source is something the roller gets to decide at all.</summary>
    public static bool Rolls(SpawnSource source)
    {
        // Sources listed here keep their existing level in StarRoller.Decide.
        switch (source)
        {
            case SpawnSource.RiftContinuation:
            case SpawnSource.RiftPortal:
            case SpawnSource.RiftPack:
            case SpawnSource.Guardian:
            case SpawnSource.ChestGuardian:
            case SpawnSource.ChestPack:
                return false;

            default:
                return true;
        }
    }
}
