using System.Collections.Generic;

namespace AsyncSave.Snapshot
{
    /// <summary>
    /// Write buffer made of blocks that stay in one List across resets, so a grown buffer is
    /// paid for once. A record never straddles a block boundary.
    /// </summary>
    internal sealed class SnapshotBuffer
    {
        public const int BlockBytes = 64 * 1024 * 1024;

        public byte[] Data;
        public int Position;
        public int Block;

        // Bytes written to the blocks before the current one.
        private long _committed;
        private readonly List<byte[]> _blocks = new List<byte[]>();

        public SnapshotBuffer(int initialCapacity)
        {
            _blocks.Add(new byte[initialCapacity]);
            Data = _blocks[0];
        }

        public long TotalBytes { get { return _committed + Position; } }

        /// <summary>Allocated bytes across all blocks.</summary>
        public long Capacity
        {
            get
            {
                long n = 0;
                for (int i = 0; i < _blocks.Count; i++) { n += _blocks[i].Length; }
                return n;
            }
        }

        public int BlockCount { get { return _blocks.Count; } }

        public byte[] BlockAt(int index) { return _blocks[index]; }

        public void Reset()
        {
            Block = 0;
            Position = 0;
            _committed = 0;
            Data = _blocks[0];
        }

        /// <summary>Drops back to a single block of the given capacity.</summary>
        public void Release(int capacity)
        {
            _blocks.Clear();
            _blocks.Add(new byte[capacity]);
            Reset();
        }

        /// <summary>Presizes the blocks for a snapshot. Only done while nothing has been
        /// written yet.</summary>
        public void EnsureCapacity(long bytes)
        {
            if (Position != 0 || Block != 0) { return; }
            if (bytes <= BlockBytes)
            {
                if (_blocks[0].Length < bytes) { _blocks[0] = new byte[(int)bytes]; }
            }
            else
            {
                if (_blocks[0].Length < BlockBytes) { _blocks[0] = new byte[BlockBytes]; }
                int needed = (int)((bytes + BlockBytes - 1) / BlockBytes);
                while (_blocks.Count < needed) { _blocks.Add(new byte[BlockBytes]); }
            }
            Data = _blocks[0];
        }

        /// <summary>Opens fresh capacity before a record that may not fit. A record larger than the
        /// block gets its own sized block, so no record ever straddles one.</summary>
        public void EnsureFree(int additional)
        {
            if ((long)Position + additional <= Data.Length) { return; }
            _committed += Position;
            Block++;
            int size = additional > BlockBytes ? additional : BlockBytes;
            if (Block < _blocks.Count)
            {
                if (_blocks[Block].Length < size) { _blocks[Block] = new byte[size]; }
            }
            else
            {
                _blocks.Add(new byte[size]);
            }
            Data = _blocks[Block];
            Position = 0;
        }

        /// <summary>Moves the cursor without dropping capacity.</summary>
        public void Seek(int block, int offset)
        {
            Block = block;
            Position = offset;
            Data = _blocks[block];
        }
    }
}
