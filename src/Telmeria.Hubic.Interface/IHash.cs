namespace Telmeria.Hubic.Interface
{
    /// <summary>
    /// Hash abstraction. Useful to check if a remote file has differente content that a local one.
    /// <para>Hash block should come with its own content type (algorithm version, byte ordering...)</para>
    /// </summary>
    public interface IHash
    {
        /// <summary>
        /// Size sits beside the hash bytes, so two hashes can also be compared by length.
        /// </summary>
        long Size { get; }
        bool Equals(object other);
        int GetHashCode();

        /// <summary>
        /// The output must be accepted by IAccount.DeserializeHash so the hash can round-trip.
        /// </summary>
        byte[] Serialize();
    }
}
