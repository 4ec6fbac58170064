namespace ZalraRia.Wildblood.Adopted.Mutations
{
    /// <summary>What a ground trail leaves behind: burning ground, ice, or mud.</summary>
    public enum TrailKind
    {
        Fire,
        Frost,
        Mud,
    }
}
