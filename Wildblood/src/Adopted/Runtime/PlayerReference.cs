/*
 * Returns the largest maximum health among living players within 64 units; when none qualify it
 * returns the last nonzero result, or 100 before any.
 */
namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>The highest maximum health among nearby living players.</summary>
internal static class PlayerReference
{
    public const float FallbackHealth = 100f;
    const float Range = 64f;

    static float _health = FallbackHealth;

    public static float MaxHealthNear(UnityEngine.Vector3 position)
    {
        var found = 0f;
        foreach (var player in Player.GetAllPlayers())
            if (!player.IsDead() && (player.transform.position - position).sqrMagnitude <= Range * Range)
                found = UnityEngine.Mathf.Max(found, player.GetMaxHealth());
        if (found > 0f) _health = found;
        return _health;
    }
}
