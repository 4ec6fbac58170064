namespace ZalraRia.Wildblood.Transfers
{
    /// <summary>
    /// A victim's steal offer crossing to the owner. The payload is the already-decided
    /// offer; the owner's verdict never travels as a side effect of this message.
    /// </summary>
    public sealed class TheftAsk
    {
        /// <summary>
        /// Fields are stored as given, without validation or copying, so a caller can still change
        /// the Item array afterwards.
        /// </summary>
        public TheftAsk(string root, int counter, string fingerprint, byte[] item, double sentAt)
        {
            Root = root;
            Counter = counter;
            Fingerprint = fingerprint;
            Item = item;
            SentAt = sentAt;
        }

        public string Root { get; }
        public int Counter { get; }
        public double SentAt { get; }
        public string Fingerprint { get; }
        public byte[] Item { get; }
    }

    /// <summary>
    /// A status poll for one offer, and the answer to one: Answer carries the owner's
    /// recorded status.
    /// </summary>
    public sealed class TheftStatusQuery
    {
        public TheftStatusQuery(string root, string fingerprint, TheftStatusAnswer answer)
        {
            Root = root;
            Fingerprint = fingerprint;
            Answer = answer;
        }

        public string Root { get; }
        public string Fingerprint { get; }
        public TheftStatusAnswer Answer { get; }
    }
}
