namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Ground trail field of the frost kind.
    /// </summary>
    public sealed class FrostTrail : GroundTrailField
    {
        /// <summary>
        /// Chooses the frost kind; this class adds nothing else.
        /// </summary>
        private protected override TrailKind Kind => TrailKind.Frost;
    }
}
