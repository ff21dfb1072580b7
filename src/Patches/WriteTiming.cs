/*
 * Groups a gate-held flag with wait, gate and body-start tick counts.
 */
namespace AsyncSave.Patches
{
    internal struct WriteTiming
    {
        public bool GateHeld;
        public long WaitTicks;
        public long GateTicks;
        public long BodyStart;
    }
}
