/*
 * True only on a dedicated server; false while no ZNet instance exists.
 */
namespace ZalraRia.Wildblood.Adopted.Util;

internal static class Machine
{
    public static bool Headless => ZNet.instance != null && ZNet.instance.IsDedicated();
}
