/*
 * Named stages of a profile save; Idle has value zero, the default.
 */
namespace AsyncSave.Profile
{
    internal enum ProfileSaveStage
    {
        Idle,
        Compressing,
        ReadyToBuild,
        Writing,
        Done,
    }
}
