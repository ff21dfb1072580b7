/*
 * Reconciliation mode read through Settings.Reconcile; Dirty is the config default.
 */
namespace AsyncSave.Config
{
    internal enum ReconcileMode
    {
        Dirty,
        FullScan,
    }
}
