/*
 * Stand-in for the game's file layer, local disk only (no cloud storage here): file sources, the
 * save writers, replacing a save through its .new/.old files, the character folder, session flags,
 * the platform layer (Splatform, which has no distribution platform here) and Utils.
 */
using System;
using System.Collections.Generic;
using System.IO;

public enum SaveDataType
{
    World,
    Character,
}

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    NoSaving = 1,
}

public static class FileHelpers
{
    public enum FileSource
    {
        Auto = 0,
        Local = 2,
        Cloud = 4,
        Legacy = 8,
    }

    public enum FileHelperType
    {
        Binary,
        HighPriority,
    }

    /// <summary>Bytes a cloud save may hold.</summary>
    public const ulong CloudQuota = 100UL * 1024 * 1024;

    /// <summary>
    /// Fixed at false here, so FileExistsCloud is always false, Mount fails, Unmount throws and a
    /// cloud source is switched to local before a save; the game itself offers cloud saves where
    /// its platform supports them.
    /// </summary>
    public static bool CloudStorageSupported => false;

    public static bool OperationExceedsCloudCapacity(FileSource source, ulong bytes, int files, string[] paths)
    {
        if (!FileSourceHelper.IsCloud(source)) return false;
        ulong used = 0;
        foreach (var path in paths) if (File.Exists(path)) used += (ulong)new FileInfo(path).Length;
        return used + bytes > CloudQuota;
    }

    public static bool FileExistsCloud(string path) => CloudStorageSupported && File.Exists(path);

    public static void FileCopyOutFromCloud(string cloudPath, string localPath, bool overwrite) => File.Copy(cloudPath, localPath, overwrite);

    public static bool Mount(Splatform.SaveDataAccess access) => CloudStorageSupported;

    public static void Unmount(Splatform.UnmountMode mode)
    {
        if (!CloudStorageSupported) throw new InvalidOperationException("Nothing is mounted: cloud storage is not supported here.");
    }

    /// <summary>The save becomes the .old file and the .new file the save.</summary>
    public static void ReplaceOldFile(string saveFile, string newFile, string oldFile,
        Splatform.CloudStorageFileGrouping grouping, FileSource source)
    {
        if (File.Exists(saveFile)) File.Move(saveFile, oldFile, true);
        File.Move(newFile, saveFile, true);
    }
}

public static class FileSourceHelper
{
    public static bool IsCloud(FileHelpers.FileSource source) => source == FileHelpers.FileSource.Cloud;
    public static bool IsNotCloud(FileHelpers.FileSource source) => !IsCloud(source);
}

/// <summary>Buffers a file's bytes and writes them on Finish.</summary>
public class FileWriter
{
    public enum WriterStatus
    {
        Running,
        Done,
        Failed,
    }

    private readonly string m_path;
    private readonly MemoryStream m_buffer = new MemoryStream();
    public readonly BinaryWriter m_binary;
    public WriterStatus Status { get; private set; } = WriterStatus.Running;

    public FileWriter(string path, Splatform.CloudStorageFileGrouping grouping, FileHelpers.FileHelperType type, FileHelpers.FileSource source)
    {
        m_path = path;
        m_binary = new BinaryWriter(m_buffer);
    }

    public void Finish()
    {
        m_binary.Flush();
        try
        {
            File.WriteAllBytes(m_path, m_buffer.ToArray());
            Status = WriterStatus.Done;
        }
        catch (IOException)
        {
            Status = WriterStatus.Failed;
        }
    }

    public void DumpCloudWriteToLocalFile(string path) => File.WriteAllBytes(path, m_buffer.ToArray());
}

public static class SaveFileHelper
{
    public struct SaveWrite
    {
        public ZPackage Pkg;
        public string Path;

        /// <summary>Writes the package to the file.</summary>
        public bool Finish()
        {
            try
            {
                File.WriteAllBytes(Path, Pkg.GetArray());
                return true;
            }
            catch (IOException e)
            {
                Console.WriteLine($"[Error  :Game] Could not write {Path}: {e.Message}");
                return false;
            }
        }
    }

    public static SaveWrite CreateZPackageForWriting(string path, FileHelpers.FileSource source) =>
        new SaveWrite { Pkg = new ZPackage(), Path = path };
}

public static class SaveSystem
{
    public const string s_defaultDateFormat = "yyyyMMdd-HHmmss";
    public static SaveSystemSessionFlags s_sessionFlags;
    /// <summary>Character files listed since the cache was last invalidated.</summary>
    private static readonly Dictionary<SaveDataType, string[]> s_cache = new Dictionary<SaveDataType, string[]>();

    public static string GetCharacterFolderPath(FileHelpers.FileSource source) =>
        Path.Combine(Utils.persistantDataPath, "characters") + "/";

    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;

    public static void InvalidateCache(SaveDataType type)
    {
        lock (s_cache) s_cache.Remove(type);
    }

    /// <summary>Host: the character files, cached until invalidated.</summary>
    public static string[] GetCharacterFiles()
    {
        lock (s_cache)
        {
            if (!s_cache.TryGetValue(SaveDataType.Character, out var files))
            {
                var folder = GetCharacterFolderPath(FileHelpers.FileSource.Local);
                s_cache[SaveDataType.Character] = files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.fch") : new string[0];
            }
            return files;
        }
    }

    /// <summary>Local only: makes the backup a profile asked for before its next save, then clears the request.</summary>
    public static void PreSaveCloudChecksAndOperations(string name, SaveDataType type, ref FileHelpers.FileSource source,
        ref bool createBackupBeforeSaving, ref bool forceLocal, int files, string[] extraPaths)
    {
        if (FileSourceHelper.IsCloud(source) && !FileHelpers.CloudStorageSupported) source = FileHelpers.FileSource.Local;
        if (!createBackupBeforeSaving) return;
        string file = GetCharacterFolderPath(source) + name + ".fch";
        if (File.Exists(file)) File.Copy(file, file + "_backup-" + DateTime.Now.ToString(s_defaultDateFormat), true);
        createBackupBeforeSaving = false;
    }
}

public static class Utils
{
    /// <summary>The game's data folder (characters, worlds); the host sets it.</summary>
    public static string persistantDataPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "data");

    public static string[] ToSingleArray(string value) => new[] { value };

    public static void IncrementOrSet(Dictionary<string, float> map, string key, float value)
    {
        map.TryGetValue(key, out float current);
        map[key] = current + value;
    }

    /// <summary>Degrees to half-degree steps, 0..719.</summary>
    public static uint QuantizeHalfDegrees(float degrees)
    {
        int steps = (int)Math.Round(degrees * 2f) % 720;
        return (uint)(steps < 0 ? steps + 720 : steps);
    }
}

namespace Splatform
{
    public enum SaveDataAccess
    {
        Profile,
    }

    public enum UnmountMode
    {
        DiscardChanges,
    }

    public enum CloudStorageFileGrouping
    {
        Separate,
    }

    public class AchievementManager
    {
        public int m_synchronized;

        public void Synchronize() => m_synchronized++;
    }

    public class DistributionPlatform
    {
        public AchievementManager AchievementManager = new AchievementManager();
    }

    public static class PlatformManager
    {
        /// <summary>Null: no distribution platform here.</summary>
        public static DistributionPlatform DistributionPlatform;
    }
}
