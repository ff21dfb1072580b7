/*
 * Puts a flag-guarded branch at the top of ZDOMan.PrepareSave and ZDOExtraData.PrepareSave. While
 * Active is set, they call SnapshotCoroutine's PrepareSaveBody and PreparedSave's PublishTables
 * instead of their vanilla bodies. Each transpiler records that it ran. HookedByOthers then reads
 * Harmony's patch info for both methods, warns about other mods' transpilers and reports whether
 * any other owner adds a prefix, postfix or finalizer. BodySwitch builds the branch from a static
 * flag field and a static replacement method.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using AsyncSave.Snapshot;
using AsyncSave.Util;

namespace AsyncSave.Patches
{
    // Swaps the bodies of ZDOMan.PrepareSave and ZDOExtraData.PrepareSave: while Active is set
    // AsyncSave's own bodies run, otherwise the vanilla bodies run unchanged.
    [HarmonyPatch]
    internal static class ZdoPrepareSavePatch
    {
        /// <summary>
        /// Patches whose owner equals this id count as this mod's own; every other owner counts as
        /// foreign.
        /// </summary>
        private const string OwnHarmonyId = AsyncSavePlugin.PluginGUID;

        // When set, both PrepareSave methods run AsyncSave's bodies instead of vanilla's.
        internal static bool Active;

        /// <summary>
        /// Set by the transpilers when Harmony runs them; until both are true, HookedByOthers
        /// returns false.
        /// </summary>
        private static bool _zdoManPatched;
        private static bool _extraDataPatched;
        /// <summary>
        /// Once any foreign transpiler has been reported, later calls skip the transpiler scan.
        /// </summary>
        private static bool _warnedTranspilers;

        /// <summary>
        /// Looked up on each access; null when the type does not declare the method, which
        /// HasForeignHooks treats as unhooked.
        /// </summary>
        private static MethodInfo ZdoManPrepare =>
            AccessTools.DeclaredMethod(typeof(ZDOMan), nameof(ZDOMan.PrepareSave));

        private static MethodInfo ExtraDataPrepare =>
            AccessTools.DeclaredMethod(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave));

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
        private static IEnumerable<CodeInstruction> ZdoManTranspiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            _zdoManPatched = true;
            return BodySwitch.Prepend(instructions, il,
                AccessTools.Field(typeof(ZdoPrepareSavePatch), nameof(Active)),
                AccessTools.Method(typeof(SnapshotCoroutine), nameof(SnapshotCoroutine.PrepareSaveBody)), passThis: true);
        }

        [HarmonyTranspiler]
        [HarmonyPatch(typeof(ZDOExtraData), nameof(ZDOExtraData.PrepareSave))]
        private static IEnumerable<CodeInstruction> ExtraDataTranspiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator il)
        {
            _extraDataPatched = true;
            return BodySwitch.Prepend(instructions, il,
                AccessTools.Field(typeof(ZdoPrepareSavePatch), nameof(Active)),
                AccessTools.Method(typeof(PreparedSave), nameof(PreparedSave.PublishTables)), passThis: false);
        }

        /// <summary>True when another mod hooks either PrepareSave with a prefix, postfix or
        /// finalizer. Only answered once both transpilers have been applied.</summary>
        public static bool HookedByOthers()
        {
            if (!_zdoManPatched || !_extraDataPatched)
                return false;

            // Both methods are always checked, so each gets its transpiler warning.
            return HasForeignHooks(ZdoManPrepare) | HasForeignHooks(ExtraDataPrepare);
        }

        private static bool HasForeignHooks(MethodBase method)
        {
            // GetPatchInfo returns null for a method that no Harmony instance has patched.
            HarmonyLib.Patches info = method == null ? null : HarmonyLib.Harmony.GetPatchInfo(method);
            if (info == null)
                return false;

            if (!_warnedTranspilers)
            {
                // This mod's own transpiler is always in the list once applied, so only other
                // owners are reported, each with its own warning.
                foreach (Patch patch in info.Transpilers)
                {
                    if (patch.owner != OwnHarmonyId)
                    {
                        _warnedTranspilers = true;
                        Util.Log.Warn("AsyncSave: " + patch.owner + " changes the body of " +
                            method.DeclaringType.Name + "." + method.Name +
                            ". Background world saves replace that body, so its change does not apply to them.");
                    }
                }
            }

            // Short-circuits at the first kind that has a foreign patch; foreign transpilers alone
            // never make this true.
            return Foreign(info.Prefixes) || Foreign(info.Postfixes) || Foreign(info.Finalizers);
        }

        /// <summary>
        /// Returns true at the first patch owned by someone else; an empty sequence gives false.
        /// </summary>
        private static bool Foreign(IEnumerable<Patch> patches)
        {
            foreach (Patch patch in patches)
            {
                if (patch.owner != OwnHarmonyId)
                    return true;
            }
            return false;
        }
    }

    /// <summary>Prepends a flag check to a method body: when the flag is set, the replacement
    /// body is called (with the instance when passThis is true) and the method returns;
    /// otherwise execution falls through to the vanilla body.</summary>
    internal static class BodySwitch
    {
        /// <summary>The label goes on the vanilla body's first instruction, not in front of
        /// the new prelude, so a branch that targets that instruction never runs the prelude.</summary>
        public static IEnumerable<CodeInstruction> Prepend(
            IEnumerable<CodeInstruction> instructions, ILGenerator il,
            FieldInfo flag, MethodInfo body, bool passThis)
        {
            // Copied into a list so the prelude can be inserted; the vanilla body needs at least
            // one instruction for code[0].
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);

            Label original = il.DefineLabel();
            code[0].labels.Add(original);

            // Example: with the flag false, Ldsfld pushes 0 and Brfalse jumps to the label on the
            // vanilla first instruction; with it true, execution falls into the call and Ret.
            List<CodeInstruction> prelude = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldsfld, flag),
                new CodeInstruction(OpCodes.Brfalse, original),
            };

            // Ldarg_0 is the instance for an instance method, so body must take it as its single
            // parameter; with passThis false, body must take none.
            if (passThis)
                prelude.Add(new CodeInstruction(OpCodes.Ldarg_0));

            prelude.Add(new CodeInstruction(OpCodes.Call, body));
            // Ret straight after the call keeps the vanilla body from running on this path; body's
            // return type must match the patched method's, e.g. both void.
            prelude.Add(new CodeInstruction(OpCodes.Ret));

            code.InsertRange(0, prelude);

            return code;
        }
    }
}
