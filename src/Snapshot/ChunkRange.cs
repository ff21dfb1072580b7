/*
 * Pairs a chunk index with a start and count, plus an optional override buffer and its used
 * length.
 */
namespace AsyncSave.Snapshot
{
    internal struct ChunkRange
    {
        public ZoneSystem.ChunkIndex Index;
        public int Start;
        public int Count;
        public byte[] Override;
        public int OverrideCount;
    }
}
