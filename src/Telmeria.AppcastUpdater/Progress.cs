/*
 * Download progress: bytes received so far against the expected total, possibly -1.
 */
namespace Telmeria.AppcastUpdater
{
    public struct Progress
    {
        public readonly long Current;
        public readonly long Total;

        public Progress(long current, long total)
        {
            Current = current;
            Total = total;
        }
    }
}
