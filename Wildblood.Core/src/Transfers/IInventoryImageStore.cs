namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// The live inventory behind a transfer source: its serialized image, read and replaced whole.
    /// </summary>
    public interface IInventoryImageStore
    {
        bool IsBound(string source);
        byte[] Capture(string source);
        void Apply(string source, byte[] image);
        void Save(string source);
    }
}
