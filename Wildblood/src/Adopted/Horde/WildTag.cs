/*
 * Stores a wild flag on a ZDO under the stable hash of a fixed key; Is treats a null ZDO as not
 * wild.
 */
namespace ZalraRia.Wildblood.Adopted.Horde;

internal static class WildTag
{
    public const string Key = "wildblood.wild";

    private static readonly int KeyHash = global::StringExtensionMethods.GetStableHashCode(Key);

    public static void Mark(global::ZDO zdo) => zdo.Set(KeyHash, true);
    public static bool Is(global::ZDO zdo) => zdo != null && zdo.GetBool(KeyHash);
}
