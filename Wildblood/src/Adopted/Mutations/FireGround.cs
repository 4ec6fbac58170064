namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Sets players on fire through their own damage modifiers.
    /// </summary>
    internal static class FireGround
    {
        /// <summary>
        /// Applies the player's resistances to the fire amount first; a player left with no fire
        /// damage is spared, otherwise the remainder is added as fire damage.
        /// </summary>
        public static void Ignite(Player player, float fire)
        {
            // A zero or negative amount does nothing.
            if (player == null || fire <= 0f)
            {
                return;
            }

            HitData hit = new HitData();
            hit.m_damage.m_fire = fire;
            HitData.DamageModifier modifier;
            // The player's modifiers scale the fire amount in place; immunity leaves it at zero.
            hit.ApplyResistance(player.GetDamageModifiers(), out modifier);
            // A player whose resistances remove all the fire is spared.
            if (hit.m_damage.m_fire <= 0f)
            {
                return;
            }

            player.AddFireDamage(hit.m_damage.m_fire, hit.m_variant);
        }
    }
}
