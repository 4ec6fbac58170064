namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>
    /// Ground trail field of the mud kind.
    /// </summary>
    public sealed class MudTrail : GroundTrailField
    {
        /// <summary>
        /// Chooses the mud kind; this class adds nothing else.
        /// </summary>
        private protected override TrailKind Kind => TrailKind.Mud;
    }
}
