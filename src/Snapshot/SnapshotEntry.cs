/*
 * Ties a ZDO id to a block, offset and length, plus a data revision.
 */
namespace AsyncSave.Snapshot
{
    internal struct SnapshotEntry
    {
        public ZDOID Uid;
        public int Block;
        public int Offset;
        public int Length;
        public uint DataRevision;
    }
}
