using System;
using System.Diagnostics;
using System.Threading;
using AsyncSave.Config;
using AsyncSave.Util;

namespace AsyncSave.Profile;

/// <summary>
/// Drives an async character save: builds the package from Update and queues its write.
/// </summary>
internal static class ProfileSave
{
    private static int _stage;

    /// <summary>Set only while <see cref="BuildAndQueueWrite"/> calls <see cref="PlayerProfile.Save"/>.</summary>
    public static bool AsyncRequested;

    public static ProfileSaveStage Stage
    {
        get => (ProfileSaveStage)Volatile.Read(ref _stage);
        set => Volatile.Write(ref _stage, (int)value);
    }
    public static bool Active => Stage != ProfileSaveStage.Idle;

    public static bool ForceSync;

    public static PlayerProfile Profile;
    public static byte[] MapData;
    public static bool HadMapCapture;

    public static bool Enabled => Settings.CharacterSaveOn && !ForceSync;

    public static void Reset()
    {
        Stage = ProfileSaveStage.Idle;
        Profile = null;
        MapData = null;
        HadMapCapture = false;
        MapSnapshot.Reset();
    }
    /// <summary>
    /// Runs on Unity's Update in the main thread.
    /// </summary>
    public static void Pump()
    {
        switch (Stage)
        {
            case ProfileSaveStage.ReadyToBuild: BuildAndQueueWrite(); break;
            case ProfileSaveStage.Done:         Finish();             break;
        }
    }
    /// <summary>
    /// Builds the package and queues the write, from <see cref="Pump"/> on Unity's Update.
    /// </summary>
    private static void BuildAndQueueWrite()
    {
        var profile = Profile;
        if (profile == null) { Reset(); return; }

        // Attach the captured map before the package is built.
        if (HadMapCapture && MapData != null)
        {
            profile.SetMapData(MapData);
            MapData = null;
        }

        Stage = ProfileSaveStage.Writing;
        AsyncRequested = true;

        bool wrote;
        try   { wrote = profile.Save(); }
        catch (Exception e)
        {
            Log.Error($"AsyncSave: character save failed during package build: {e}");
            wrote = false;
        }
        finally { AsyncRequested = false; }

        // On failure no write was queued, so go straight to Done.
        if (!wrote) Stage = ProfileSaveStage.Done;
    }

    /// <summary>
    /// Resets and fires the completion event.
    /// </summary>
    private static void Finish()
    {
        Reset();
        PlayerProfile.SavingFinished?.Invoke();
    }
    /// <summary>
    /// Settles any in-flight character save before the final disk drain.
    /// </summary>
    public static void DrainToDisk()
    {
        if (!Active) { SaveIo.Drain(); return; }

        var sw = Stopwatch.StartNew();
        const int MaxRounds = 10_000;
        int rounds = 0;
        for (; rounds < MaxRounds && Active; rounds++)
        {
            if (!SaveIo.Drain()) break;

            if (Stage == ProfileSaveStage.ReadyToBuild) BuildAndQueueWrite();
            else if (Stage == ProfileSaveStage.Done) { Reset(); break; }
            else if (!SaveIo.Busy && Stage == ProfileSaveStage.Writing) break;
        }

        bool gaveUp = rounds >= MaxRounds;
        if (gaveUp)
            Log.Error($"AsyncSave: character save did not settle after {rounds} drain rounds " +
                      $"({sw.ElapsedMilliseconds} ms, stage {Stage}). Abandoning it so shutdown can " +
                      $"continue - the character file may be a save behind.");
        SaveIo.Drain();
        Reset();

        if (!gaveUp && Settings.Logging.Value != LogLevel.Off)
            Log.Info($"AsyncSave: landed the in-flight character save in {sw.ElapsedMilliseconds} ms " +
                     $"over {rounds + 1} round(s) before shutdown.");
    }
}
