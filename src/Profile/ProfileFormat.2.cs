/*
 * Checks at start-up that the game's character and map save methods still write the header values
 * this build expects, by reading their IL instead of running them. Verify looks up
 * SavePlayerToDisk, ZPackage.Write(int) and Minimap.GetMapData, takes the first three integer
 * literals passed to Write(int) in the first method and the first one in the second, and compares
 * them with the constants below. A failed lookup, an unreadable method, too few literals or any
 * mismatch logs an error and returns false; only a full match returns true.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using AsyncSave.Util;

namespace AsyncSave.Profile;

/// <summary>
/// Start-up self-check that <see cref="PlayerProfile.SavePlayerToDisk"/> still writes the format this build knows.
/// </summary>
/// <remarks>
/// The first <c>ZPackage.Write(int)</c> literals in program order are the header.
/// </remarks>
internal static class ProfileFormat
{
    /// <summary>
    /// Compared with the first literal SavePlayerToDisk writes; the next two are compared with
    /// PlayerStatCount and DifficultySlots.
    /// </summary>
    public const int ProfileVersion = 47;
    public const int PlayerStatCount = 205;
    public const int DifficultySlots = 10;
    public const int EnemyStatArrays = 5;
    public const int GlobalKeyCount = 53;

    /// <summary>
    /// Compared with the first Write(int) literal in GetMapData.
    /// </summary>
    public const int MapVersion = 8;
    public static bool Verify()
    {
        var save = AccessTools.DeclaredMethod(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerToDisk));
        if (save == null)
        {
            Log.Error("AsyncSave: PlayerProfile.SavePlayerToDisk not found. Async character save disabled.");
            return false;
        }
        // The int overload is picked explicitly, so Write calls with other argument types never
        // count as header writes.
        var writeInt = AccessTools.DeclaredMethod(typeof(ZPackage), nameof(ZPackage.Write),
                                                  new[] { typeof(int) });
        if (writeInt == null)
        {
            Log.Error("AsyncSave: ZPackage.Write(int) not found. Async character save disabled.");
            return false;
        }
        var getMap = AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.GetMapData));
        if (getMap == null)
        {
            Log.Error("AsyncSave: Minimap.GetMapData not found. Async character save disabled.");
            return false;
        }

        // hdr keeps program order: index 0 is the version, 1 the stat count and 2 the difficulty
        // slot count.
        if (!FirstWriteIntLiterals(save, writeInt, 3, "PlayerProfile.SavePlayerToDisk", out var hdr))
            return false;

        // GetMapData's first ZPackage.Write(int) literal is the map version.
        if (!FirstWriteIntLiterals(getMap, writeInt, 1, "Minimap.GetMapData", out var map))
            return false;

        int version = hdr[0], statCount = hdr[1], diffSlots = hdr[2], mapVersion = map[0];
        if (version != ProfileVersion || statCount != PlayerStatCount || diffSlots != DifficultySlots)
        {
            Log.Error($"AsyncSave: character save format looks different from what this build supports " +
                      $"(found version={version} statCount={statCount} difficultySlots={diffSlots}, expected " +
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
        return true;
    }
    private static bool FirstWriteIntLiterals(MethodBase method, MethodInfo writeInt, int count,
        string what, out int[] values)
    {
        values = null;
        List<CodeInstruction> ins;
        try
        {
            // Harmony returns the method's unpatched IL here, so other patches on these methods do
            // not shift the literals found.
            ins = new List<CodeInstruction>(PatchProcessor.GetOriginalInstructions(method));
        }
        catch (System.Exception e)
        {
            Log.Error($"AsyncSave: could not read {what} IL ({e.Message}). Async character save disabled.");
            return false;
        }

        var found = new int[count];
        int n = 0;
        // Starts at 1 because each match reads the instruction just before the call, and stops as
        // soon as count literals are found.
        for (int i = 1; i < ins.Count && n < count; i++)
        {
            if (!ins[i].Calls(writeInt)) continue;
            // A Write(int) whose argument is not a constant, such as a local or a field, is
            // skipped and not counted; ldc.i4.s 47 followed by a call to Write(int) yields 47.
            if (!TryGetInt32(ins[i - 1], out int v)) continue;
            found[n++] = v;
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
    /// <summary>
    /// Reads every <c>Ldc_I4</c> spelling C# compiles - the short forms are the common case.
    /// </summary>
    private static bool TryGetInt32(CodeInstruction ins, out int value)
    {
        value = 0;
        var op = ins.opcode;
        if (op == OpCodes.Ldc_I4) { value = (int)ins.operand; return true; }
        // The short form carries a one-byte operand, so Convert.ToInt32 widens it, whereas the
        // Ldc_I4 operand is already an int.
        if (op == OpCodes.Ldc_I4_S) { value = System.Convert.ToInt32(ins.operand); return true; }
        if (op == OpCodes.Ldc_I4_0) { value = 0; return true; }
        if (op == OpCodes.Ldc_I4_1) { value = 1; return true; }
        if (op == OpCodes.Ldc_I4_2) { value = 2; return true; }
        if (op == OpCodes.Ldc_I4_3) { value = 3; return true; }
        if (op == OpCodes.Ldc_I4_4) { value = 4; return true; }
        if (op == OpCodes.Ldc_I4_5) { value = 5; return true; }
        if (op == OpCodes.Ldc_I4_6) { value = 6; return true; }
        if (op == OpCodes.Ldc_I4_7) { value = 7; return true; }
        if (op == OpCodes.Ldc_I4_8) { value = 8; return true; }
        // Any other opcode, including one pushing a value computed at run time, reports no
        // literal.
        return false;
    }
}
