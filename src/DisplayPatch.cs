/*
 * Static state links the setup code with the patched game method. The transpiler rewrites each
 * locked-getter call in the hooked method into a call to LockedForSash, which reads Api and Policy
 * at run time. Api must be set before patching, and Faulted records the first runtime error so
 * that hiding stops from then on.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace QuietBadges
{
    internal static class DisplayPatch
    {
        internal static GameBindings Api;
        internal static BadgePolicy Policy = new BadgePolicy(VisibilityMode.Off, "");
        internal static Action<string> ReportFailure;
        internal static bool Faulted;

        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            GameBindings api = Api ?? throw new InvalidOperationException("Game bindings were not initialized.");
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(api.BadgeLockedGetter)) { yield return instruction; continue; }
                // The badge is already on the stack as the getter's receiver. Pushing this, plus
                // the owner field for an iterator, supplies the data argument. Labels and blocks
                // move to the first new instruction so branches into the original call still land
                // correctly.
                var receiver = new CodeInstruction(OpCodes.Ldarg_0);
                receiver.labels.AddRange(instruction.labels); receiver.blocks.AddRange(instruction.blocks); yield return receiver;
                if (api.BadgeHook.OwnerField != null) yield return new CodeInstruction(OpCodes.Ldfld, api.BadgeHook.OwnerField);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DisplayPatch), nameof(LockedForSash)));
                replacements++;
            }
            if (replacements == 0) throw new NotSupportedException("No supported sash getter calls were found.");
        }

        // Badges that are still locked always stay locked. Only the local owner's
        // data can show an earned badge as locked according to the policy.
        internal static bool LockedForSash(object badge, object data)
        {
            GameBindings api = Api ?? throw new InvalidOperationException("Badge bindings are unavailable.");
            bool locked = api.IsLocked(badge);
            // After a fault, or with mode Off, only the IsLocked result is returned.
            if (locked || Faulted || Policy.Mode == VisibilityMode.Off) return locked;
            try { return Policy.LockedForDisplay(locked, GameBindings.BadgeId(badge), api.IsLocalData(data)); }
            catch (Exception ex) { Faulted = true; ReportFailure?.Invoke("Hiding stopped: " + ex.GetBaseException().Message); return locked; }
        }
    }
}
