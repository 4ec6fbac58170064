namespace ZalraRia.Wildblood.Adopted.Runtime;

/// <summary>The local player's current run speed, or the last one seen.</summary>
internal static class PlayerSpeed
{
    public const float Fallback = 8f;

    static float _reference = Fallback;

    public static float Reference()
    {
        var player = Player.m_localPlayer;
        // No local player or a non-positive run speed keeps the previous value, initially 8.
        if (player != null && player.m_runSpeed > 0f) _reference = player.m_runSpeed;
        return _reference;
    }
}
