/*
 * Groups run and sync flags with a start value; fields default to false and zero.
 */
namespace AsyncSave.Patches
{
    internal struct SaveWorldTiming
    {
        public bool Ran;
        public bool WasSync;
        public bool Sync;
        public bool RunToCompletion;
        public long Start;
    }
}
