/*
 * Loading the plug-in as BepInEx does, the save interval setting, and the snapshot serializer's
 * record against the game's own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AsyncSave;
using AsyncSave.Config;
using AsyncSave.Profile;
using AsyncSave.Snapshot;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// True only when Harmony holds patch info for the method and the plug-in's GUID is among its
    /// owners. A method that nobody patched has no info, so the result is false rather than an
    /// exception.
    /// </summary>
    private static bool PatchedByPlugin(System.Reflection.MethodBase method)
    {
        var info = Harmony.GetPatchInfo(method);
        return info != null && info.Owners.Contains(AsyncSavePlugin.PluginGUID);
    }

    [Fact]
    public void Loading_BindsSettings_PatchesTheGame_AndUnloadDrainsAndUnpatches()
    {
        using var t = new TestHost();
        // Log is the console output that TestHost captures. Along with the load line, no "[Error"
        // entry may appear anywhere in it.
        Assert.Contains("[Info   :AsyncSave] AsyncSave 0.9.0 loaded.", t.Log);
        Assert.DoesNotContain("[Error", t.Log);

        var cfg = Path.Combine(t.Folder, "BepInEx", "config", "BralaDex.AsyncSave.cfg");
        var text = File.ReadAllText(cfg);
        // The pattern counts lines that start with neither '#' nor '[' and that hold " = ". These
        // are setting entries, with comments and section headers left out, so the .cfg must hold
        // exactly twelve bound settings.
        Assert.Equal(12, Regex.Matches(text, @"^[^#\[\r\n][^\r\n]* = ", RegexOptions.Multiline).Count);
        // The format check passed, both revision hooks are attached, and the patches are on.
        Assert.True(Settings.CharacterSaveOn);
        Assert.Equal(ReconcileMode.Dirty, Settings.Reconcile);
        // The Deserialize hook must be a postfix owned by the plug-in. A prefix with the same
        // owner would not satisfy this check.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDO), nameof(ZDO.Deserialize))).Postfixes,
            p => p.owner == AsyncSavePlugin.PluginGUID);
        Assert.True(PatchedByPlugin(AccessTools.Method(typeof(ZNet), nameof(ZNet.SaveWorld))));

        // The character-save writer runs jobs.
        using (var ran = new ManualResetEventSlim())
        {
            // The job only sets the event. If it runs within 5000 ms, the writer thread is taking
            // jobs. The same probe at the end of the test must fail once the plug-in is unloaded.
            SaveIo.Enqueue(ran.Set);
            Assert.True(ran.Wait(5000));
        }

        // A value edited in the .cfg is in force at the next start.
        t.Kill();
        // The edit lands between Kill and Start, so it is read only by the fresh start. If the
        // file no longer held the exact text "Slice budget (ms) = 2", Replace would change nothing
        // and the check below would fail.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Slice budget (ms) = 2", "Slice budget (ms) = 7"));
        t.Start();
        Assert.Equal(7, Settings.SliceBudgetMs.Value);

        // Update pumps the character save along; an unload drains it first, stops the writer and
        // takes the patches off.
        var fch = Game.instance.m_playerProfile.GetPath();
        t.Host.Character();
        Assert.False(File.Exists(fch));
        // Destroying the plug-in's object is the unload. The file then existing shows the pending
        // character save was drained before the writer stopped and the patches came off.
        Object.Destroy(t.Host.Plugin.gameObject);
        Assert.True(File.Exists(fch));
        Assert.False(ProfileSave.Active);
        Assert.False(PatchedByPlugin(AccessTools.Method(typeof(ZNet), nameof(ZNet.SaveWorld))));
        using (var ran = new ManualResetEventSlim())
        {
            SaveIo.Enqueue(ran.Set);
            // After unload nothing runs the queued job, so a 200 ms wait times out.
            Assert.False(ran.Wait(200));
        }
    }

    [Fact]
    public void SaveInterval_SetsTheGamesInterval_UnlessLeftAt1800()
    {
        using var t = new TestHost();
        // TestHost.Start resets the interval to 1800 before each start, so this is the value with
        // the setting untouched.
        Assert.Equal(1800f, Game.m_saveInterval);
        Settings.SaveIntervalSeconds.Value = 600;
        Assert.Equal(600f, Game.m_saveInterval);
        Settings.SaveIntervalSeconds.Value = 5;
        // A setting of 5 gives 10, so values below that floor are raised to 10 seconds.
        Assert.Equal(10f, Game.m_saveInterval);
        // Start resets the interval to 1800, yet it comes back as 10. So the value saved in the
        // .cfg is applied again on load.
        t.Restart();
        Assert.Equal(10f, Game.m_saveInterval);

        // Another mod's interval wins while the setting is at the vanilla value.
        Game.m_saveInterval = 1000f;
        // Setting 1800 does not write 1800 over the 1000 set just above. The vanilla value means
        // "leave the game's interval alone".
        Settings.SaveIntervalSeconds.Value = 1800;
        Assert.Equal(1000f, Game.m_saveInterval);
    }

    /// <summary>
    /// Registered as session-only for the test below. Its values are stored on b and c, but a
    /// record must match ZDO.Save, which leaves such keys out.
    /// </summary>
    private static readonly int SessionKey = "test-session-only".GetStableHashCode();

    [Fact]
    public void ZdoSerializerWrite_EqualsZdoSave_AndTheInPlaceFormRefusesAGrownRecord()
    {
        // The key is added before the objects are built. The finally removes it again, because the
        // session-only set is static and would affect later tests.
        ZDOExtraData.s_sessionOnlyKeys.Add(SessionKey);
        var zdos = new List<ZDO>();
        ZDO Make(Vector3 pos, Vector3 rot, byte flags)
        {
            // User id -55 and ids counting from 1 keep these objects apart from any others. The
            // prefab and flags vary per object so each record differs.
            var zdo = new ZDO { m_uid = new ZDOID(-55, (uint)zdos.Count + 1), m_position = pos, m_rotation = rot, m_prefab = 1000 + zdos.Count, m_dataFlags = flags };
            zdos.Add(zdo);
            return zdo;
        }
        try
        {
            Make(new Vector3(1f, 0f, 2f), Vector3.zero, 4);                          // small position, no rotation
            var b = Make(new Vector3(1f, 5f, 2f), new Vector3(0f, 90f, 0f), 4 | 8 | 1);  // full position, short rotation
            ZDOExtraData.Set(ZDOExtraData.s_floats, b.m_uid, SessionKey, 3f);            // only a session key: no floats bit
            var c = Make(new Vector3(-3f, 7f, 9f), new Vector3(30f, 45.5f, 10f), 6);    // wide rotation, every table
            ZDOExtraData.s_connectionsHashData[c.m_uid] = new ZDOConnectionHashData(3, 123456);
            ZDOExtraData.Set(ZDOExtraData.s_floats, c.m_uid, 2, 1.5f);
            ZDOExtraData.Set(ZDOExtraData.s_floats, c.m_uid, SessionKey, 9f);
            ZDOExtraData.Set(ZDOExtraData.s_vec3, c.m_uid, 1, new Vector3(1f, 2f, 3f));
            ZDOExtraData.Set(ZDOExtraData.s_quats, c.m_uid, 1, new Quaternion(0.1f, 0.2f, 0.3f, 0.9f));
            ZDOExtraData.Set(ZDOExtraData.s_ints, c.m_uid, -7, 42);
            ZDOExtraData.Set(ZDOExtraData.s_longs, c.m_uid, 8, long.MinValue);
            // A non-ASCII string and an empty one check string lengths in encoded bytes, and the
            // zero-length case.
            ZDOExtraData.Set(ZDOExtraData.s_strings, c.m_uid, 9, "ünïcødé ✓ ok");
            ZDOExtraData.Set(ZDOExtraData.s_strings, c.m_uid, 10, "");
            ZDOExtraData.Set(ZDOExtraData.s_byteArrays, c.m_uid, 11, new byte[] { 1, 2, 3 });
            var d = Make(new Vector3(0f, 1f, 0f), Vector3.zero, 4);                      // 128 or more items, long strings
            // 200 ints and a 300-character string both pass 127. The 100 'é' characters take two
            // bytes each in UTF-8, so that string is 200 bytes long.
            for (int i = 0; i < 200; i++) ZDOExtraData.Set(ZDOExtraData.s_ints, d.m_uid, i, i * 3);
            ZDOExtraData.Set(ZDOExtraData.s_strings, d.m_uid, 1, new string('x', 300));
            ZDOExtraData.Set(ZDOExtraData.s_strings, d.m_uid, 2, new string('é', 100));

            // The argument is the block length, as the 100-byte buffer in WorldSaveTests shows.
            // Each record here is checked where Write says it placed it.
            var buffer = new SnapshotBuffer(4096);
            var where = new List<(int block, int offset, int length)>();
            foreach (var zdo in zdos)
            {
                // Write returns the record length and reports the block and offset it used. Those
                // bytes must equal the game's own ZDO.Save output, byte for byte.
                int length = ZdoSerializer.Write(zdo, buffer, out int block, out int offset);
                Assert.Equal(Save(zdo), buffer.BlockAt(block).Skip(offset).Take(length).ToArray());
                where.Add((block, offset, length));
            }

            // In place: a record of the same length is rewritten where it stands...
            var (cb, co, cl) = where[2];
            // 1.5f becomes 2.5f, a float of the same size, so the record keeps its length and can
            // be rewritten where it stands.
            ZDOExtraData.Set(ZDOExtraData.s_floats, c.m_uid, 2, 2.5f);
            // Seek back to c's start. The trailing argument is the length the record may take; a
            // successful write returns that same length.
            buffer.Seek(cb, co);
            Assert.Equal(cl, ZdoSerializer.Write(c, buffer, out _, out _, cl));
            Assert.Equal(Save(c), buffer.BlockAt(cb).Skip(co).Take(cl).ToArray());
            // ...and one that grew is not written at all.
            ZDOExtraData.Set(ZDOExtraData.s_strings, c.m_uid, 9, "ünïcødé ✓ ok, and longer");
            var before = buffer.BlockAt(cb).Skip(co).Take(cl).ToArray();
            buffer.Seek(cb, co);
            Assert.Equal(-1, ZdoSerializer.Write(c, buffer, out _, out _, cl));
            Assert.Equal(before, buffer.BlockAt(cb).Skip(co).Take(cl).ToArray());
        }
        finally
        {
            // Runs even when an assert fails, since the ZDOExtraData tables are static and these
            // ids would otherwise stay behind.
            foreach (var zdo in zdos) ZDOExtraData.Release(zdo.m_uid);
            ZDOExtraData.s_sessionOnlyKeys.Remove(SessionKey);
        }
    }

    /// <summary>
    /// The reference record: the game's own ZDO.Save into a fresh ZPackage. WorldSaveTests compares
    /// against it too.
    /// </summary>
    internal static byte[] Save(ZDO zdo)
    {
        var pkg = new ZPackage();
        zdo.Save(pkg);
        return pkg.GetArray();
    }
}
