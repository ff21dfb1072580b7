/*
 * Splits the character save between the main thread and the SaveIo worker. SavePlayerProfilePatch
 * takes over Game.SavePlayerProfile: on the main thread it captures the player's data, the minimap
 * and the logout point, moves the profile to local storage when the cloud capacity check fails,
 * and records the profile in ProfileSave. Map compression is queued to the worker, which advances
 * ProfileSave.Stage from Compressing to ReadyToBuild. SavePlayerToDiskPatch takes over
 * SavePlayerToDisk only while ProfileSave.AsyncRequested is set: it mounts storage, resolves
 * paths, builds the package where it is called, and queues WriteToDisk, which writes the file,
 * releases the mount and sets Stage to Done. SaveMapDataSyncPatch runs the same capture and
 * compression synchronously for a direct map save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using HarmonyLib;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using AsyncSave.Util;

namespace AsyncSave.Patches
{
    /// <summary>
    /// The character is captured on the main thread; the map is compressed and the save is built
    /// and written on the save worker.
    /// </summary>
    [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
    internal static class SavePlayerProfilePatch
    {
        /// <summary>
        /// A request that comes while a character save is in progress is dropped; only the timer
        /// reset and the logout point are kept.
        /// </summary>
        private static bool Prefix(Game __instance, bool setLogoutPoint)
        {
            // When the async character save is off, or there is no profile, vanilla's
            // SavePlayerProfile runs.
            if (!ProfileSave.Enabled) return true;

            PlayerProfile profile = __instance.m_playerProfile;
            if (profile == null) return true;

            if (ProfileSave.Active)
            {
                __instance.m_saveTimer = 0f;
                // The logout point is set only when a local player exists.
                if (setLogoutPoint && Player.m_localPlayer) profile.SaveLogoutPoint();
                Log.Debug("AsyncSave: dropping duplicate character save request.");
                return false;
            }

            Stopwatch timer = Settings.LogTimings ? Stopwatch.StartNew() : null;

            // Reset before the capture, as in the dropped branch above, so that m_saveTimer counts
            // again from this request.
            __instance.m_saveTimer = 0f;

            bool hadMapCapture = false;
            if (Player.m_localPlayer)
            {
                // SavePlayerData reads the player's own state on the main thread; only the bytes
                // leave it.
                profile.SavePlayerData(Player.m_localPlayer);

                Minimap minimap = Minimap.instance;
                if (minimap)
                {
                    // Only the capture runs here; compressing the captured map is queued to the
                    // worker below.
                    MapSnapshot.Capture(minimap);
                    hadMapCapture = true;
                }

                if (setLogoutPoint) profile.SaveLogoutPoint();
            }

            // The check is given this profile's path and source. When it reports that the write
            // would exceed cloud capacity, the profile switches to local storage for this save and
            // for later ones.
            if (FileHelpers.OperationExceedsCloudCapacity(profile.m_fileSource,
                    1048576ul, 1, Utils.ToSingleArray(profile.GetPath())))
            {
                // GetPath is read before and after switching m_fileSource, which gives the cloud
                // path and the matching local path; the existing cloud file is copied out so that
                // the local copy starts from it.
                string cloud = profile.GetPath();
                profile.m_fileSource = FileHelpers.FileSource.Local;
                string local = profile.GetPath();
                if (FileHelpers.FileExistsCloud(cloud))
                    FileHelpers.FileCopyOutFromCloud(cloud, local, overwrite: true);
                SaveSystem.InvalidateCache(SaveDataType.Character);
                Log.Warn("The character save operation may exceed the cloud save quota and it has " +
                    "therefore been moved to local storage!");
            }

            Splatform.PlatformManager.DistributionPlatform?.AchievementManager?.Synchronize();

            ProfileSave.Profile = profile;
            ProfileSave.HadMapCapture = hadMapCapture;

            if (hadMapCapture)
            {
                ProfileSave.Stage = ProfileSaveStage.Compressing;
                // Compression runs on the SaveIo worker, off the main thread, and
                // ProfileSave.MapData is assigned there.
                SaveIo.Enqueue(() =>
                {
                    try
                    {
                        Stopwatch tz = Settings.LogTimings ? Stopwatch.StartNew() : null;
                        ProfileSave.MapData = MapSnapshot.Compress();
                        if (tz != null) Log.Info($"AsyncSave timing: map compress (worker) {tz.ElapsedMilliseconds} ms, {ProfileSave.MapData.Length} bytes");
                    }
                    finally
                    {
                        // Runs even when Compress throws, so Stage does not remain at Compressing;
                        // in that case this job leaves MapData unassigned.
                        ProfileSave.Stage = ProfileSaveStage.ReadyToBuild;
                    }
                });
            }
            else
            {
                // With no map captured there is nothing to compress, so the save is ready to build
                // at once.
                ProfileSave.Stage = ProfileSaveStage.ReadyToBuild;
            }

            if (timer != null)
                Log.Info($"AsyncSave timing: character capture (main thread) {timer.ElapsedMilliseconds} ms");

            // Once the profile is taken over here, vanilla's SavePlayerProfile body does not run.
            return false;
        }
    }

    /// <summary>
    /// A synchronous map save goes through the bulk capture and compression as well.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SaveMapData))]
    internal static class SaveMapDataSyncPatch
    {
        /// <summary>Replaces SaveMapData; the stored bytes are the map data for the profile.</summary>
        private static bool Prefix(Minimap __instance)
        {
            // When AsyncSave character save is off, or a save is in progress, vanilla's SaveMapData runs.
            if (!Settings.CharacterSaveOn || ProfileSave.Active) return true;

            Game game = Game.instance;
            PlayerProfile profile = game == null ? null : game.GetPlayerProfile();
            // Without a profile to store the bytes on, vanilla's SaveMapData runs.
            if (profile == null) return true;

            Stopwatch timer = Settings.LogTimings ? Stopwatch.StartNew() : null;

            byte[] mapData;
            try
            {
                // Capture and compression both run here on the calling thread, unlike the queued
                // compression above.
                MapSnapshot.Capture(__instance);
                mapData = MapSnapshot.Compress();
            }
            catch (Exception e)
            {
                // The snapshot is reset here and again by the finally, and returning true hands
                // the save to vanilla's SaveMapData.
                MapSnapshot.Reset();
                Log.Error($"AsyncSave: bulk map capture failed on the sync save, using vanilla's. {e}");
                return true;
            }
            finally
            {
                MapSnapshot.Reset();
            }

            // The compressed bytes are stored on the profile directly, and vanilla's SaveMapData
            // is skipped.
            profile.SetMapData(mapData);

            if (timer != null)
                Log.Info($"AsyncSave timing: sync map capture + compress (main thread) {timer.ElapsedMilliseconds} ms, {mapData.Length} bytes");

            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerToDisk))]
    internal static class SavePlayerToDiskPatch
    {
        /// <summary>Only async saves are redone here.</summary>
        private static bool Prefix(PlayerProfile __instance, ref bool __result)
        {
            if (!ProfileSave.AsyncRequested) return true;   // immediate saves stay vanilla's

            // The result goes back through __result; true means the write was queued, not that it
            // has reached disk.
            __result = Run(__instance);
            return false;
        }

        private static bool Run(PlayerProfile profile)
        {
            // With no filename this returns false before SavingStarted fires or anything is
            // mounted.
            if (profile.m_filename == null) return false;

            PlayerProfile.SavingStarted?.Invoke();
            // Taken once, so the backup file name and the auto-backup check in WriteToDisk use the
            // same time.
            DateTime now = DateTime.Now;

            bool mounted = false;
            if (FileHelpers.CloudStorageSupported)
            {
                mounted = FileHelpers.Mount(Splatform.SaveDataAccess.Profile);
                // A failed mount throws out of SavePlayerToDisk instead of returning false.
                if (!mounted) throw new InvalidOperationException("Failed to mount!");
            }

            byte[] package;
            string saveFile;
            string oldFile;
            string newFile;
            try
            {
                bool forceLocal = false;
                // This call takes m_fileSource by ref and may change it, so the folder path is
                // read only after it.
                SaveSystem.PreSaveCloudChecksAndOperations(profile.m_filename, SaveDataType.Character,
                    ref profile.m_fileSource, ref profile.m_createBackupBeforeSaving,
                    ref forceLocal, 1, null);

                string folderPath = SaveSystem.GetCharacterFolderPath(profile.m_fileSource);
                // A filename of hero gives hero.fch, hero.fch.old and hero.fch.new in the
                // character folder.
                saveFile = folderPath + profile.m_filename + ".fch";
                oldFile = saveFile + ".old";
                newFile = saveFile + ".new";

                if (!Directory.Exists(folderPath) && FileSourceHelper.IsNotCloud(profile.m_fileSource))
                    Directory.CreateDirectory(folderPath);

                package = BuildPackage(profile);
            }
            catch
            {
                // On a failure before the write is queued, the mount is released here and the
                // exception is rethrown; once the write is queued, WriteToDisk owns the unmount.
                if (mounted) FileHelpers.Unmount(Splatform.UnmountMode.DiscardChanges);
                throw;
            }

            // Copied into locals so that the queued write uses this call's source and filename
            // even if the profile's fields change before it runs.
            FileHelpers.FileSource source = profile.m_fileSource;
            string relFile = profile.m_filename;

            // Only hashing and the file write run on the worker; the package was already built on
            // the calling thread.
            SaveIo.Enqueue(() => WriteToDisk(package, relFile, source,
                saveFile, oldFile, newFile, now, mounted));

            return true;
        }

        /// <summary>
        /// Writes the fields of vanilla's character save package, in the same order.
        /// </summary>
        internal static byte[] BuildPackage(PlayerProfile profile)
        {
            ZPackage zpkg = new ZPackage();
            // Header: version, stat count and difficulty slot count, which fix how many stats and
            // slots the loops below write.
            zpkg.Write(ProfileFormat.ProfileVersion);
            zpkg.Write(ProfileFormat.PlayerStatCount);
            zpkg.Write(ProfileFormat.DifficultySlots);

            PlayerProfile.PlayerStats[] playerStats = profile.m_playerStats;
            for (int i = 0; i < ProfileFormat.DifficultySlots; ++i)
            {
                // Stats are written by index from 0 up to PlayerStatCount, each cast to
                // PlayerStatType, so their order follows the enum's values.
                PlayerProfile.PlayerStats stats = playerStats[i];
                for (int j = 0; j < ProfileFormat.PlayerStatCount; ++j)
                    zpkg.Write(stats.m_stats[(PlayerStatType)j]);

                WriteStringFloatMap(zpkg, stats.m_knownWorlds);
                WriteStringFloatMap(zpkg, stats.m_knownWorldKeys);
                WriteStringFloatMap(zpkg, stats.m_knownCommands);

                // The number of enemy stat maps is written first, then one map for each index.
                zpkg.Write(ProfileFormat.EnemyStatArrays);
                for (int j = 0; j < ProfileFormat.EnemyStatArrays; ++j)
                    WriteStringFloatMap(zpkg, stats.m_enemyStats[j]);

                WriteStringFloatMap(zpkg, stats.m_itemPickupStats);
                WriteStringFloatMap(zpkg, stats.m_itemCraftStats);
                WriteStringFloatMap(zpkg, stats.m_pickableStats);
                WriteStringFloatMap(zpkg, stats.m_foodEatenStats);
                WriteStringFloatMap(zpkg, stats.m_piecesPlacedStats);
            }

            zpkg.Write(profile.m_firstSpawn);
            // Each world entry holds its id, three flag-and-point pairs and the home point, then a
            // presence flag and, when it is set, the map bytes.
            zpkg.Write(profile.m_worldData.Count);
            foreach (KeyValuePair<long, PlayerProfile.WorldPlayerData> pair in profile.m_worldData)
            {
                zpkg.Write(pair.Key);
                zpkg.Write(pair.Value.m_haveCustomSpawnPoint);
                zpkg.Write(pair.Value.m_spawnPoint);
                zpkg.Write(pair.Value.m_haveLogoutPoint);
                zpkg.Write(pair.Value.m_logoutPoint);
                zpkg.Write(pair.Value.m_haveDeathPoint);
                zpkg.Write(pair.Value.m_deathPoint);
                zpkg.Write(pair.Value.m_homePoint);
                zpkg.Write(pair.Value.m_mapData != null);
                if (pair.Value.m_mapData != null) zpkg.Write(pair.Value.m_mapData);
            }

            zpkg.Write(profile.m_playerName);
            zpkg.Write(profile.m_playerID);
            zpkg.Write(profile.m_startSeed);

            // Seconds since the last save or load, truncated, so 90.7 s gives 90; the timestamp is
            // reset right after, so the next save counts from here.
            int deltaTimeSec = (int)(DateTime.Now - profile.m_lastSaveLoad).TotalSeconds;
            profile.m_lastSaveLoad = DateTime.Now;

            zpkg.Write(profile.m_usedCheats);
            zpkg.Write(new DateTimeOffset(profile.m_dateCreated).ToUnixTimeSeconds());

            // These increments happen after the stats were already written above, so they reach
            // the file with the next save.
            if (ZNet.instance && ZoneSystem.instance && ZNet.World != null)
            {
                int difficultyIndex = Achievements.GetCurrentAchievementDifficultyIndex();
                string worldName = ZNet.instance.GetWorldName();

                // The time is added both to slot 0 and to the slot of the current difficulty.
                Utils.IncrementOrSet(playerStats[0].m_knownWorlds, worldName, deltaTimeSec);
                Utils.IncrementOrSet(playerStats[difficultyIndex].m_knownWorlds, worldName, deltaTimeSec);

                for (int i = 0; i < ProfileFormat.GlobalKeyCount; ++i)
                {
                    string stringValue;
                    // A key with a value is recorded as its lowercased name, a space and the
                    // value; a key without one is recorded with the word default in place of the
                    // value.
                    string globalKey = ZoneSystem.instance.GetGlobalKey((GlobalKeys)i, out stringValue)
                        ? ((GlobalKeys)i).ToString().ToLower() + " " + stringValue
                        : ((GlobalKeys)i).ToString().ToLower() + " default";
                    Utils.IncrementOrSet(playerStats[0].m_knownWorldKeys, globalKey, deltaTimeSec);
                    Utils.IncrementOrSet(playerStats[difficultyIndex].m_knownWorldKeys, globalKey, deltaTimeSec);
                }
            }

            // A presence flag, then the player data bytes captured earlier by SavePlayerData.
            if (profile.m_playerData != null)
            {
                zpkg.Write(true);
                zpkg.Write(profile.m_playerData);
            }
            else
            {
                zpkg.Write(false);
            }
            return zpkg.GetArray();
        }

        private static void WriteStringFloatMap(ZPackage pkg, Dictionary<string, float> map)
        {
            // The count comes first, then each key and value pair in the dictionary's enumeration
            // order.
            pkg.Write(map.Count);
            foreach (KeyValuePair<string, float> pair in map)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        private static void WriteToDisk(byte[] array, string filename, FileHelpers.FileSource fileSource,
            string saveFile, string oldFile, string newFile, DateTime now, bool mounted)
        {
            try
            {
                Stopwatch timer = Settings.LogTimings ? Stopwatch.StartNew() : null;

                byte[] hash;
                // The hash covers only the package bytes, not the length prefix.
                using (SHA512 sha = SHA512.Create()) hash = sha.ComputeHash(array);

                FileWriter writer = new FileWriter(newFile, Splatform.CloudStorageFileGrouping.Separate,
                    FileHelpers.FileHelperType.HighPriority, fileSource);

                // vanilla's length-prefixed package plus its SHA512 trailer, in its framing
                writer.m_binary.Write(array.Length);
                writer.m_binary.Write(array);
                writer.m_binary.Write(hash.Length);
                writer.m_binary.Write(hash);

                // Finish completes the write, and its outcome is read from Status below.
                writer.Finish();
                SaveSystem.InvalidateCache(SaveDataType.Character);

                // A failed cloud write is kept as a timestamped local backup instead of replacing
                // the save; every other case goes on to the replace.
                if (writer.Status != FileWriter.WriterStatus.Done && FileSourceHelper.IsCloud(fileSource))
                {
                    string localBackup = SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local)
                                         + filename + "_backup_cloud-" + now.ToString(SaveSystem.s_defaultDateFormat)
                                         + ".fch";
                    writer.DumpCloudWriteToLocalFile(localBackup);
                    SaveSystem.InvalidateCache(SaveDataType.Character);

                    Log.Error($"Cloud save to location \"{saveFile}\" failed! Saved as local backup " +
                              $"\"{localBackup}\". Use the \"Manage saves\" menu to restore this backup.");
                }
                else
                {
                    // The .new file is swapped in through ReplaceOldFile using the .old name, and
                    // the auto-backup check then uses the time taken in Run.
                    FileHelpers.ReplaceOldFile(saveFile, newFile, oldFile,
                        Splatform.CloudStorageFileGrouping.Separate, fileSource);
                    SaveSystem.InvalidateCache(SaveDataType.Character);
                    ZNet.ConsiderAutoBackup(filename, SaveDataType.Character, now);
                }

                if (timer != null)
                    Log.Info($"AsyncSave timing: character write (worker) {timer.ElapsedMilliseconds} ms, {array.Length} bytes");
            }
            finally
            {
                // Runs even when the write throws, so the mount taken in Run is released and Stage
                // still reaches Done.
                if (mounted) FileHelpers.Unmount(Splatform.UnmountMode.DiscardChanges);
                ProfileSave.Stage = ProfileSaveStage.Done;
            }
        }
    }
}
