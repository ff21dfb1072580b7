/*
 * Checks at startup that the game's character-save and map code still write the layout this build
 * assumes. Verify first looks up four methods by reflection, then reads the two method bodies
 * through Harmony. It pulls out the literal ints passed to ZPackage.Write(int) and the bound of
 * the loop after GetGlobalKey, and compares them with the constants. Each step logs its own error
 * and returns false on failure, so the caller gets a single yes or no.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using AsyncSave.Util;
using HarmonyLib;

namespace AsyncSave.Profile
{
    // Reads the vanilla IL once at startup instead of hardcoding the format. On any mismatch
    // the async path disables itself and vanilla SavePlayerToDisk is left byte-untouched.
    internal static class ProfileFormat
    {
        /// <summary>
        /// Expected values of the literals Verify reads from the game's IL; MapVersion is also the
        /// header MapSnapshot.Compress writes.
        /// </summary>
        public const int ProfileVersion = 47;
        public const int PlayerStatCount = 205;
        public const int DifficultySlots = 10;
        public const int EnemyStatArrays = 5;
        public const int GlobalKeyCount = 56;
        public const int MapVersion = 8;

        public static bool Verify()
        {
            var savePlayer = AccessTools.DeclaredMethod(typeof(PlayerProfile), "SavePlayerToDisk");
            if (savePlayer == null)
            {
                Log.Error("AsyncSave: PlayerProfile.SavePlayerToDisk not found. Async character save disabled.");
                return false;
            }
            var writeInt = AccessTools.DeclaredMethod(typeof(ZPackage), nameof(ZPackage.Write), new[] { typeof(int) });
            if (writeInt == null)
            {
                Log.Error("AsyncSave: ZPackage.Write(int) not found. Async character save disabled.");
                return false;
            }
            var getMapData = AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.GetMapData));
            if (getMapData == null)
            {
                Log.Error("AsyncSave: Minimap.GetMapData not found. Async character save disabled.");
                return false;
            }
            // Needs the overload taking a GlobalKeys value and an out string, matched by passing
            // string's by-ref type.
            var getGlobalKey = AccessTools.DeclaredMethod(typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey), new[] { typeof(GlobalKeys), typeof(string).MakeByRefType() });
            if (getGlobalKey == null)
            {
                Log.Error("AsyncSave: ZoneSystem.GetGlobalKey(GlobalKeys, out string) not found. Async character save disabled.");
                return false;
            }

            List<CodeInstruction> player;
            if (!ReadBody(savePlayer, "PlayerProfile.SavePlayerToDisk", out player)) return false;
            List<CodeInstruction> map;
            if (!ReadBody(getMapData, "Minimap.GetMapData", out map)) return false;

            int[] playerLits, mapLits;
            // Literals are taken by position: the first three Write(int) literals in
            // SavePlayerToDisk are read as version, stat count and difficulty slots, and the first
            // in GetMapData as the map version.
            if (!FirstWriteIntLiterals(player, writeInt, 3, "PlayerProfile.SavePlayerToDisk", out playerLits)) return false;
            if (!FirstWriteIntLiterals(map, writeInt, 1, "Minimap.GetMapData", out mapLits)) return false;
            // The world-key count is a loop limit rather than a written value, so it is found
            // through the branch that ends the loop.
            if (!GlobalKeyLoopBound(player, getGlobalKey, out int keyBound)) return false;

            int version = playerLits[0], statCount = playerLits[1], difficultySlots = playerLits[2];
            int mapVersion = mapLits[0];
            if (version != ProfileVersion || statCount != PlayerStatCount || difficultySlots != DifficultySlots)
            {
                Log.Error("AsyncSave: character save format looks different from what this build supports " +
                          $"(found version={version} statCount={statCount} difficultySlots={difficultySlots}, expected " +
                          $"{ProfileVersion}/{PlayerStatCount}/{DifficultySlots}). Async character save " +
                          "disabled; vanilla character saving is untouched.");
                return false;
            }
            if (mapVersion != MapVersion)
            {
                Log.Error($"AsyncSave: Minimap.GetMapData writes map version {mapVersion}, expected " +
                          $"{MapVersion}. The map serialization format changed. Async character save disabled.");
                return false;
            }
            if (keyBound != GlobalKeyCount)
            {
                Log.Error($"AsyncSave: PlayerProfile.SavePlayerToDisk counts playtime for {keyBound} world keys, " +
                          $"expected {GlobalKeyCount}. Async character save disabled; vanilla character saving " +
                          "is untouched.");
                return false;
            }
            return true;
        }

        private static bool ReadBody(MethodBase method, string what, out List<CodeInstruction> body)
        {
            try
            {
                // GetOriginalInstructions returns the method's unpatched IL, so patches already
                // applied do not change what is read; any failure is logged and treated as a
                // mismatch.
                body = new List<CodeInstruction>(PatchProcessor.GetOriginalInstructions(method));
                return true;
            }
            catch (Exception e)
            {
                Log.Error("AsyncSave: could not read " + what + " IL (" + e.Message + "). Async character save disabled.");
                body = null;
                return false;
            }
        }

        // The 'int' ZPackage.Write calls whose argument is an ldc literal, in order - the
        // literal is the instruction immediately before the call.
        private static bool FirstWriteIntLiterals(List<CodeInstruction> body, MethodInfo writeInt, int count, string what, out int[] values)
        {
            values = null;
            var found = new int[count];
            int n = 0;
            // Starts at 1 because each call is judged by the instruction before it; Write(int)
            // calls whose argument is not a literal are skipped without counting toward count.
            for (int i = 1; i < body.Count && n < count; i++)
            {
                int lit;
                if (body[i].Calls(writeInt) && TryGetInt32(body[i - 1], out lit))
                    found[n++] = lit;
            }
            if (n < count)
            {
                Log.Error($"AsyncSave: expected {count} leading ZPackage.Write(int) literals in {what} " +
                          $"but found {n}. Async character save disabled.");
                return false;
            }
            values = found;
            return true;
        }

        private static bool GlobalKeyLoopBound(List<CodeInstruction> body, MethodInfo getGlobalKey, out int bound)
        {
            bound = 0;
            // Only the first call to GetGlobalKey is used; if there is none, call is -1 and the
            // loop never runs.
            int call = body.FindIndex(ins => ins.Calls(getGlobalKey));
            for (int i = call + 1; call >= 0 && i + 1 < body.Count; i++)
            {
                var op = body[i + 1].opcode;
                // The bound is the first blt whose compared value is loaded by a literal just
                // before the branch, e.g. ldc.i4.s 56 followed by blt.s gives 56; branches after
                // other instructions are passed over.
                if (op == OpCodes.Blt || op == OpCodes.Blt_S)
                {
                    if (TryGetInt32(body[i], out bound)) return true;
                }
            }
            Log.Error("AsyncSave: could not find the world-key loop in PlayerProfile.SavePlayerToDisk. " +
                      "Async character save disabled.");
            return false;
        }

        private static bool TryGetInt32(CodeInstruction ins, out int value)
        {
            value = 0;
            OpCode op = ins.opcode;
            if (op == OpCodes.Ldc_I4) { value = (int)ins.operand; return true; }
            // Ldc_I4_S carries a boxed sbyte, which an (int) cast cannot unbox.
            if (op == OpCodes.Ldc_I4_S) { value = Convert.ToInt32(ins.operand); return true; }
            if (op == OpCodes.Ldc_I4_0) { value = 0; return true; }
            if (op == OpCodes.Ldc_I4_1) { value = 1; return true; }
            if (op == OpCodes.Ldc_I4_2) { value = 2; return true; }
            if (op == OpCodes.Ldc_I4_3) { value = 3; return true; }
            if (op == OpCodes.Ldc_I4_4) { value = 4; return true; }
            if (op == OpCodes.Ldc_I4_5) { value = 5; return true; }
            if (op == OpCodes.Ldc_I4_6) { value = 6; return true; }
            if (op == OpCodes.Ldc_I4_7) { value = 7; return true; }
            if (op == OpCodes.Ldc_I4_8) { value = 8; return true; }
            // ldc.i4.m1 and every non-literal opcode fall through to false.
            return false;
        }
    }
}
