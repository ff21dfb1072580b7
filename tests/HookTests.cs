/*
 * World saves while a Harmony patch of another owner sits on ZDOMan.PrepareSave: the hook's
 * changes reach the files, and a hook that throws, skips the original or moves the chunk partition
 * stops or hands back the save as the game's own save would be.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

public class HookTests
{
    /// <summary>
    /// The Harmony id for every patch here, so UnpatchAll(Owner) removes only these patches.
    /// </summary>
    private const string Owner = "test.other-mod";
    /// <summary>
    /// A one-shot action: Prefix clears it before running it, so only the first PrepareSave after
    /// arming runs the hook.
    /// </summary>
    private static Action s_hook;

    /// <summary>Runs the armed hook once.</summary>
    private static bool Prefix()
    {
        var hook = s_hook;
        s_hook = null;
        if (hook == null) return true;
        // Throwing SkipOriginal becomes a false return, which makes Harmony skip the original
        // PrepareSave; any other exception leaves the prefix.
        try { hook(); }
        catch (SkipOriginal) { return false; }
        return true;
    }

    private sealed class SkipOriginal : Exception
    {
    }

    /// <summary>
    /// The prefix stays on PrepareSave for the whole action, and the finally block disarms the hook
    /// and unpatches even when an assertion fails.
    /// </summary>
    private static void WithHook(Action test)
    {
        var harmony = new Harmony(Owner);
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.PrepareSave)),
                prefix: new HarmonyMethod(typeof(HookTests), nameof(Prefix)));
            test();
        }
        finally
        {
            s_hook = null;
            harmony.UnpatchAll(Owner);
        }
    }

    /// <summary>
    /// One-shot like s_hook, but run as a postfix, after PrepareSave has built the save tables it
    /// edits.
    /// </summary>
    private static Action s_postfix;

    private static void Postfix()
    {
        var postfix = s_postfix;
        s_postfix = null;
        postfix?.Invoke();
    }

    [Fact]
    public void AHooksChangesToThePublishedSave_ReachTheFiles_AndEveryOtherObjectKeepsItsData()
    {
        using var t = new TestHost();
        var harmony = new Harmony(Owner);
        try
        {
            harmony.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.PrepareSave)),
                postfix: new HarmonyMethod(typeof(HookTests), nameof(Postfix)));
            t.Host.Spawn(600);
            var objects = ZDOMan.instance.m_objectsByID.Values.Where(z => !Game.instance.PortalPrefabHash.Contains(z.m_prefab)).ToList();
            // The changed object lies far from the dropped one, so no rewritten chunk carries it.
            var dropped = objects[0].m_uid;
            var from = objects[0].m_position;
            // Ordered by distance in x plus z from the dropped object, so changed and relabeled
            // are the two farthest; sharedChunk is asserted false to confirm they share no chunk
            // with it.
            var farthest = objects.OrderByDescending(z => Math.Abs(z.m_position.x - from.x) + Math.Abs(z.m_position.z - from.z)).ToList();
            var changed = farthest[0].m_uid;
            var relabeled = farthest[1].m_uid;
            // The live value is 3 while the postfix writes 77 into the save table only, so a
            // reload showing 77 proves the save table reached the file.
            ZDOMan.instance.GetZDO(changed).Set(Host.KeyLevel, 3);
            var sharedChunk = true;
            s_postfix = () =>
            {
                var ints = ZDOExtraData.s_saveInts[changed].Clone();
                ints[Host.KeyLevel] = 77;
                ZDOExtraData.s_saveInts[changed] = ints;
                // A live entry changed with no revision bump, then a copy of the live table
                // installed as the save table: it matches live and differs from the replacement.
                var strings = ZDOExtraData.s_strings[relabeled].Clone();
                strings[Host.KeyName] = "relabeled by a hook";
                ZDOExtraData.s_strings[relabeled] = strings;
                ZDOExtraData.s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>(ZDOExtraData.s_strings);
                var chunks = ZDOMan.instance.m_saveData.m_objectsByChunk;
                // Whether any chunk held a changed object beside the dropped one is recorded
                // before the dropped one is removed from every chunk.
                sharedChunk = chunks.Any(c => c.Item2.Any(z => z.m_uid == changed || z.m_uid == relabeled) && c.Item2.Any(z => z.m_uid == dropped));
                foreach (var chunk in chunks) chunk.Item2.RemoveAll(z => z.m_uid == dropped);
            };
            t.Host.Autosave();
            t.Host.Wait();
            // A null postfix shows it ran during the save.
            Assert.Null(s_postfix);
            Assert.False(sharedChunk);
            var expected = TestHost.Objects();
            t.Restart();

            var loaded = TestHost.Objects();
            Assert.False(loaded.ContainsKey(dropped));
            Assert.Equal(77, ZDOExtraData.s_ints[changed][Host.KeyLevel]);
            Assert.Equal("relabeled by a hook", ZDOExtraData.s_strings[relabeled][Host.KeyName]);
            // The changed object is left out of both sides because its live value (3) and saved
            // value (77) differ; every other object must match.
            expected.Remove(dropped);
            expected.Remove(changed);
            loaded.Remove(changed);
            TestHost.AssertSameWorld(expected, loaded);
        }
        finally
        {
            s_postfix = null;
            harmony.UnpatchAll(Owner);
        }
    }

    [Fact]
    public void APrefixsDirectChangesToTheLiveTables_ReachTheFiles()
    {
        WithHook(() =>
        {
            using var t = new TestHost();
            t.Host.Spawn(600);
            var objects = ZDOMan.instance.m_objectsByID.Values.Where(z => !Game.instance.PortalPrefabHash.Contains(z.m_prefab)).ToList();
            var renamed = objects[0].m_uid;
            var cleared = objects[1].m_uid;
            // Neither change bumps a revision or dirties a chunk.
            s_hook = () =>
            {
                var strings = ZDOExtraData.s_strings[renamed].Clone();
                strings[Host.KeyName] = "renamed by a hook";
                ZDOExtraData.s_strings[renamed] = strings;
                ZDOExtraData.s_strings.Remove(cleared);
            };
            t.Host.Autosave();
            t.Host.Wait();
            // A null hook shows it ran during the save.
            Assert.Null(s_hook);
            var expected = TestHost.Objects();
            t.Restart();

            // Both changes were made to the live tables inside PrepareSave, so the reload must
            // carry them.
            Assert.Equal("renamed by a hook", ZDOExtraData.s_strings[renamed][Host.KeyName]);
            Assert.False(ZDOExtraData.s_strings.ContainsKey(cleared));
            TestHost.AssertSameWorld(expected, TestHost.Objects());
        });
    }

    [Fact]
    public void AHookThatThrowsStopsTheSave_APrefixThatSkipsHandsItToTheGame_AndSoDoesAMovedPartition()
    {
        WithHook(() =>
        {
            // Throws: the save stops, as the game's own would; the next one writes everything.
            using (var t = new TestHost())
            {
                t.Host.Spawn(500);
                s_hook = () => throw new InvalidOperationException("test: the hook failed");
                t.Host.Autosave();
                t.Host.Wait();
                Assert.Contains("another mod stopped this world save from its ZDOMan.PrepareSave hook", t.Log);
                // No mapping file shows the stopped save wrote nothing; the next autosave, with
                // the hook spent, must write the whole world.
                Assert.False(File.Exists(Path.Combine(t.WorldFolder, ChunkSaveMapping.MappingFile)));
                t.Host.Autosave();
                t.Host.Wait();
                var expected = TestHost.Objects();
                t.Restart();
                TestHost.AssertSameWorld(expected, TestHost.Objects());
            }

            // Skips the original: the game's PrepareSave takes the save over.
            using (var t = new TestHost())
            {
                t.Host.Spawn(500);
                // SkipOriginal makes the prefix return false, so PrepareSave's body does not run.
                s_hook = () => throw new SkipOriginal();
                t.Host.Autosave();
                t.Host.Wait();
                Assert.Contains("another mod's prefix skipped ZDOMan.PrepareSave", t.Log);
                Assert.Contains("vanilla path (no snapshot)", t.Log);
                var expected = TestHost.Objects();
                t.Restart();
                TestHost.AssertSameWorld(expected, TestHost.Objects());
            }

            // Creates an object that changes how the world divides into chunks: handed back too.
            using (var t = new TestHost())
            {
                // Maps a cell to world x and z: cell 40 gives (40 × 8 − 252) × 64 = 4352 and cell
                // 42 gives 5376; the hook adds the fourth corner, (42, 42), to the three set here.
                Vector3 Cell(int cx, int cy) => new Vector3((cx * 8 - 252) * 64f, 0f, (cy * 8 - 252) * 64f);
                foreach (var cell in new[] { (40, 40), (42, 40), (40, 42) }) ZDOMan.instance.CreateNewZDO(Cell(cell.Item1, cell.Item2), 5);
                s_hook = () => ZDOMan.instance.CreateNewZDO(Cell(42, 42), 5);
                t.Host.Autosave();
                t.Host.Wait();
                Assert.Contains("change how the world is divided into save chunks", t.Log);
                // Four objects, the three made here and the hook's, show the hook's object is kept
                // when the save is handed back.
                Assert.Equal(4, ZDOMan.instance.m_objectsByID.Count);
                var expected = TestHost.Objects();
                t.Restart();
                TestHost.AssertSameWorld(expected, TestHost.Objects());
            }
        });
    }
}
