/*
 * Log verbosity levels, ordered so that Settings.LogTimings can compare them with >=.
 */
namespace AsyncSave.Config
{
    internal enum LogLevel
    {
        Off,
        Simple,
        Detailed,
        Debug,
    }
}
