namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Ground trail field of the fire kind.
    /// </summary>
    public sealed class FlameTrail : GroundTrailField
    {
        /// <summary>
        /// Chooses the fire kind; this class adds nothing else.
        /// </summary>
        private protected override TrailKind Kind => TrailKind.Fire;
    }
}
